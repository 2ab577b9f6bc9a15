/*
 * Tells the all, unsorted and per-category emoji tabs apart, stored as byte.
 */
namespace BellaVel.Desktop.ViewModels;
public enum EmojiTabKind : byte { All, Unsorted, Category }
