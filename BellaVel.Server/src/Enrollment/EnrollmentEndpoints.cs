/*
 * Registers and maps the HTTPS enrollment endpoints. A middleware caps /enrollment bodies at 16
 * KiB, the per-IP rate limiter runs next, and a group filter rejects plain HTTP. A client posts to
 * /enrollment/challenge for a nonce, signs it, then posts the proof to /enrollment/complete, which
 * validates it and returns rejected, pending or enrolled.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using BellaVel.Server.Configuration;
using BellaVel.Server.Devices;
using BellaVel.Server.Management;
using BellaVel.Server.Security;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Mvc;

namespace BellaVel.Server.Enrollment;

public static class EnrollmentEndpoints
{
    public static IServiceCollection AddAutomaticEnrollment(this IServiceCollection services)
    {
        services.AddSingleton<EnrollmentChallenges>();
        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Each remote IP gets 60 requests per fixed one-minute window with no queue, so the
            // 61st request in a window gets 429 at once; connections without an address share the
            // "unknown" partition.
            options.AddPolicy("enrollment", context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 60,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0,
                    AutoReplenishment = true
                }));
        });
        return services;
    }

    public static void MapAutomaticEnrollment(this WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/enrollment"))
            {
                context.Response.Headers.CacheControl = "no-store";
                var limit = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // The limit is lowered only while the feature is still writable; bodies without a
                // Content-Length skip the check below and depend on this limit alone.
                if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = 16 * 1024;
                if (context.Request.ContentLength > 16 * 1024)
                {
                    context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }
            }
            await next();
        });
        // Placed after the size middleware, so oversized requests are refused before they use a
        // rate-limit permit.
        app.UseRateLimiter();
        var group = app.MapGroup("/enrollment").RequireRateLimiting("enrollment");
        group.AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            if (!context.HttpContext.Request.IsHttps) return Results.BadRequest();
            return await next(context);
        });
        group.MapPost("/challenge", (EnrollmentChallenges challenges, DeviceRegistry registry, ServerIdentity identity) =>
        {
            try
            {
                return Results.Ok(challenges.Create(registry.ServerId, identity.Fingerprint, registry.EnrollmentMode));
            }
            catch (InvalidOperationException)
            {
                // Create throws this when 1,024 live challenges are outstanding, reported as 429
                // like a rate-limit rejection.
                return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            }
        });
        group.MapPost("/complete", async (AutomaticEnrollmentRequest request, EnrollmentChallenges challenges, DeviceRegistry registry, ServerIdentity identity, ServerOptions options, DeviceAdmissionGate gate, CancellationToken ct) =>
        {
            // Consuming first means every attempt spends its challenge, so a failed or replayed
            // proof needs a new /challenge call.
            var nonce = challenges.Consume(request.ChallengeId);
            // Every failed check returns 200 with the same rejected message, so the response does
            // not show which check failed.
            if (nonce is null || request.DeviceId == Guid.Empty || request.PublicKey is not { Length: >= 32 and <= 256 } ||
                request.Signature is not { Length: 64 } || request.DisplayName is null) return Results.Ok(new AutomaticEnrollmentResult { State = "rejected", Message = "The enrollment proof is invalid or expired. Try again." });
            request.DisplayName = request.DisplayName.Trim();
            // The signature must cover a challenge rebuilt from server id, device id, consumed
            // nonce and server fingerprint, so a proof made for another server or nonce fails.
            if (request.DisplayName.Length is < 1 or > Limits.MaxDisplayNameLength || request.ClientKind is not (ClientKind.Desktop or ClientKind.Mobile) ||
                request.JoinCode is null || request.JoinCode.Length > 128 ||
                !DeviceProof.Verify(request.PublicKey, request.Signature, DeviceProof.Challenge(registry.ServerId, request.DeviceId, nonce, identity.Fingerprint)))
                return Results.Ok(new AutomaticEnrollmentResult { State = "rejected", Message = "The enrollment proof is invalid or expired. Try again." });
            // The registry is touched only after the semaphore is acquired, and the finally block
            // releases it on every path.
            await gate.Semaphore.WaitAsync(ct);
            try
            {
                var state = registry.RequestAutomaticEnrollment(request);
                // The passphrase is sent only for an enrolled device; any other state gets an
                // empty string.
                return Results.Ok(new AutomaticEnrollmentResult
                {
                    State = state,
                    Message = state == "pending" ? "Your request is waiting for manager approval. Check again after it is approved." : "This device is enrolled.",
                    ServerId = registry.ServerId,
                    Fingerprint = identity.Fingerprint,
                    Passphrase = state == "enrolled" ? options.Passphrase : ""
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or DeviceAdmissionException)
            {
                // Only these exception types become a rejected result with their message;
                // DeviceReleased is true for the Released code.
                return Results.Ok(new AutomaticEnrollmentResult
                {
                    State = "rejected",
                    Message = ex.Message,
                    DeviceReleased = ex is DeviceAdmissionException e && e.Code == RejectReasonCode.Released
                });
            }
            finally
            {
                gate.Semaphore.Release();
            }
        }).WithMetadata(new RequestSizeLimitAttribute(16 * 1024));
    }
}
