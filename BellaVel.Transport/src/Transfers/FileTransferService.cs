/*
 * Moves a file from one peer to others. The sender hashes the file and offers it, and starts a
 * separate chunk stream to each recipient that accepts. The receiver writes chunks in order to a
 * staging file, then checks the chunk count, the size and the SHA-256 before moving it to its
 * final name. Handle is the single entry point for incoming file payloads. It sends each one to a
 * sender-side or receiver-side handler. Those handlers share the two transfer dictionaries, and
 * the transfers leave them on completion, cancellation, rejection or failure. State changes and
 * failures reach callers through the Progress, FileReceived and Failed events.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Transport;
using BellaVel.Transport.Peers;
using Lock = System.Threading.Lock;

namespace BellaVel.Transport.Transfers;

/// <summary>
/// Sends and receives files and pasted images.
/// The sender offers, the receiver accepts or declines, and only then does the file move.
///
/// Chunks are sent paced (<see cref="TransferOptions.MaxBufferedBytes"/>): a large file
/// metres itself out over the link instead of flooding it and starving the messages
/// behind it.
/// </summary>
public sealed class FileTransferService : IAsyncDisposable
{
    private readonly PeerLinkManager _links;
    private readonly Guid _selfId;
    private readonly string _incomingDirectory;
    private readonly TransferOptions _options;
    /// <summary>
    /// Outgoing transfers are keyed by transfer id alone, because only this side creates those ids.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, OutgoingTransfer> _outgoing = new();
    /// <summary>
    /// Incoming transfers are keyed by peer and transfer id, so two peers that offer the same id
    /// never share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Peer, Guid Transfer), IncomingTransfer> _incoming = new();

    public FileTransferService(
        PeerLinkManager links,
        Guid selfId,
        string incomingDirectory,
        TransferOptions? options = null)
    {
        _links = links;
        _selfId = selfId;
        _incomingDirectory = incomingDirectory;
        _options = options ?? new TransferOptions();
        // The directory is created up front, because both the staging files for incoming transfers
        // and the staged clipboard bytes are written here.
        Directory.CreateDirectory(_incomingDirectory);
    }

    /// <summary>
    /// A handler can set Handled on the args to skip the automatic accept or reject, and then call
    /// Accept or Reject itself later.
    /// </summary>
    public event EventHandler<FileOfferedEventArgs>? FileOffered;
    public event EventHandler<TransferProgressEventArgs>? Progress;
    public event EventHandler<FileReceivedEventArgs>? FileReceived;
    public event EventHandler<TransferFailedEventArgs>? Failed;

    // ─── Sending ──────────────────────────────────────────────────────────

    public async Task<AttachmentRef> OfferFileAsync(
        string path,
        Guid[] recipients,
        bool isInlineImage = false,
        byte[]? thumbnail = null,
        CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("Nothing to send.", path);

        // The source is the caller's own file, so it is never deleted afterwards.
        return await OfferAsync(
            path, deleteWhenDone: false,
            fileName: info.Name, contentType: GuessContentType(info.Name), size: info.Length,
            recipients, isInlineImage, thumbnail, cancellationToken);
    }

    /// <summary>Offers pasted in-memory bytes (a clipboard image), staging them briefly.</summary>
    public async Task<AttachmentRef> OfferBytesAsync(
        byte[] data,
        string fileName,
        string contentType,
        Guid[] recipients,
        bool isInlineImage = true,
        byte[]? thumbnail = null,
        CancellationToken cancellationToken = default)
    {
        // A unique name keeps the original extension. For example, "paste.png" becomes
        // "outgoing-<32 hex digits>.png" in the incoming directory.
        var staged = Path.Combine(_incomingDirectory,
            $"outgoing-{Guid.NewGuid():N}{Path.GetExtension(fileName)}");

        await File.WriteAllBytesAsync(staged, data, cancellationToken);

        // deleteWhenDone is true, so the staged copy is removed by TidyUp, CancelAsync or
        // DisposeAsync.
        return await OfferAsync(
            staged, deleteWhenDone: true,
            fileName, contentType, data.Length,
            recipients, isInlineImage, thumbnail, cancellationToken);
    }

    private async Task<AttachmentRef> OfferAsync(
        string path, bool deleteWhenDone, string fileName, string contentType, long size,
        Guid[] recipients, bool isInlineImage, byte[]? thumbnail, CancellationToken cancellationToken)
    {
        // The hash is taken over the whole file before any offer goes out. The receiver compares
        // its own running hash against it in Finish.
        var transfer = new OutgoingTransfer
        {
            TransferId = Guid.NewGuid(),
            SourcePath = path,
            DeleteSourceWhenDone = deleteWhenDone,
            Size = size,
            FileName = fileName,
            Recipients = recipients,
            Sha256 = await ComputeHashAsync(path, cancellationToken),
        };
        // The transfer is registered before the offers are sent, so an accept that arrives at once
        // still finds it.
        _outgoing[transfer.TransferId] = transfer;

        var offer = new FileOffer
        {
            TransferId = transfer.TransferId,
            FileName = fileName,
            ContentType = contentType,
            SizeBytes = size,
            Sha256 = transfer.Sha256,
            IsInlineImage = isInlineImage,
        };

        try
        {
            // Offers go out one recipient at a time. The first send that throws stops the loop.
            foreach (var recipient in recipients)
                await SendAsync(offer, recipient, cancellationToken);
        }
        catch
        {
            // A failed offer cancels the whole transfer: it is removed, every recipient is sent a
            // FileCancel, and a staged source is deleted.
            await CancelAsync(transfer.TransferId, "The file offer was interrupted.");
            throw;
        }

        return new AttachmentRef
        {
            TransferId = transfer.TransferId,
            FileName = fileName,
            ContentType = contentType,
            SizeBytes = size,
            IsInlineImage = isInlineImage,
            Thumbnail = thumbnail,
        };
    }

    /// <summary>
    /// Streams the file to one recipient on their own link, so one slow peer never holds
    /// up the rest. Paced on that link's own output buffer.
    /// </summary>
    private async Task StreamToAsync(OutgoingTransfer transfer, Guid peerId)
    {
        // Each read becomes one chunk of at most 48 KB, so TotalChunks is the number of reads that
        // returned data.
        var buffer = new byte[Limits.FileChunkBytes];
        var sequence = 0;
        long sent = 0;

        // A large file goes down the more generously buffered lane and the chat beside it
        // on the ordinary one.
        SendPath path = transfer.Size > _options.MaxOrdinaryLaneFileBytes
            ? SendPath.BulkFile
            : SendPath.Automatic;

        try
        {
            // Inside the try, since the caller does not await this task: a link that cannot be
            // opened is reported as this recipient's failure.
            var link = await _links.OpenLinkAsync(peerId);
            await using var stream = File.OpenRead(transfer.SourcePath);
            while (await stream.ReadAsync(buffer, transfer.Cancellation.Token) is var read and > 0)
            {
                while (path == SendPath.Automatic
                    && link.BufferedBulkBytes > _options.MaxBufferedBytes)
                    await Task.Delay(15, transfer.Cancellation.Token);

                // buffer[..read] copies the bytes into a new array, so the next read into the
                // reused buffer cannot change a chunk that is already queued.
                await SendAsync(new FileChunk
                {
                    TransferId = transfer.TransferId,
                    Sequence = sequence++,
                    Data = buffer[..read],
                }, peerId, transfer.Cancellation.Token, path);

                sent += read;
                // With 48 KB chunks, progress is reported about every 384 KB, plus once when the
                // last byte has been sent.
                if (sequence % 8 == 0 || sent >= transfer.Size) // don't flood the UI thread
                    ReportProgress(peerId, transfer.TransferId, TransferDirection.Outgoing,
                        transfer.FileName, sent, transfer.Size);
            }

            // The chunk count lets the receiver detect a missing chunk at the end, even if every
            // chunk it got was in order.
            await SendAsync(new FileComplete
            {
                TransferId = transfer.TransferId,
                TotalChunks = sequence,
            }, peerId, transfer.Cancellation.Token, path);

            // TidyUp removes the transfer only after every recipient has been marked delivered.
            transfer.MarkDelivered(peerId);
            TidyUp(transfer);
        }
        catch (OperationCanceledException)
        {
            // The sender or the user cancelled. Nothing left to report.
        }
        catch (Exception error)
        {
            // Only this recipient's stream is reported as failed. The other recipients' streams
            // carry on; like a refusal, the failure counts as delivered so the transfer can be
            // tidied.
            transfer.MarkDelivered(peerId);
            TidyUp(transfer);
            Failed?.Invoke(this, new TransferFailedEventArgs(
                peerId, transfer.TransferId, TransferDirection.Outgoing, error.Message));
        }
    }

    /// <summary>Cancels an outgoing transfer, or declines one we have been offered.</summary>
    public async Task CancelAsync(Guid transferId, string reason = "cancelled by sender")
    {
        // TryRemove means only a known outgoing transfer is cancelled, and a second call for the
        // same id does nothing.
        if (!_outgoing.TryRemove(transferId, out var transfer)) return;

        // One token is shared by all recipients, so this stops every running StreamToAsync loop
        // for the transfer.
        await transfer.Cancellation.CancelAsync();

        foreach (var recipient in transfer.Recipients)
        {
            try
            {
                // The token that was just cancelled is not used here, so it cannot cut off the
                // cancel notice.
                await SendAsync(new FileCancel { TransferId = transferId, Reason = reason }, recipient, CancellationToken.None);
            }
            catch
            {
                // best effort
            }
        }

        transfer.DeleteStagedSource();
    }

    // ─── Receiving ────────────────────────────────────────────────────────

    public void Accept(Guid peerId, Guid transferId)
        => _ = SendAsync(new FileAccept { TransferId = transferId }, peerId, CancellationToken.None);

    public void Reject(Guid peerId, Guid transferId, string reason = "declined")
    {
        // A pending incoming transfer is dropped, and Abandon deletes its staging file.
        _incoming.TryRemove((peerId, transferId), out var pending);
        pending?.Abandon();

        // The send is not awaited, so Reject returns at once.
        _ = SendAsync(new FileReject { TransferId = transferId, Reason = reason }, peerId, CancellationToken.None);
        // Failed is raised locally as well, so automatic rejections also reach the user.
        Failed?.Invoke(this, new TransferFailedEventArgs(
            peerId, transferId, TransferDirection.Incoming, reason));
    }

    /// <summary>
    /// Returns true when the envelope carried a file-transfer payload, and false so the caller can
    /// route any other kind elsewhere.
    /// </summary>
    public bool Handle(SignalEnvelope envelope)
    {
        switch (envelope.Kind)
        {
            case PayloadKind.FileOffer:
                OnOffer(envelope.From, envelope.Unpack<FileOffer>());
                return true;

            case PayloadKind.FileAccept:
                OnAccept(envelope.From, envelope.Unpack<FileAccept>().TransferId);
                return true;

            case PayloadKind.FileReject:
                // FileReject arrives on the sender's side in answer to an offer.
                OnSenderSideFailure(envelope.From, envelope.Unpack<FileReject>().TransferId,
                    "the other end declined");
                return true;

            case PayloadKind.FileChunk:
                OnChunk(envelope.From, envelope.Unpack<FileChunk>());
                return true;

            case PayloadKind.FileComplete:
                OnComplete(envelope.From, envelope.Unpack<FileComplete>());
                return true;

            case PayloadKind.FileCancel:
                OnCancel(envelope.From, envelope.Unpack<FileCancel>());
                return true;

            default:
                return false;
        }
    }

    private void OnOffer(Guid peerId, FileOffer offer)
    {
        // The staging name comes from the transfer id. Only the final name uses the sender's file
        // name, and that name is sanitised first.
        var staging = Path.Combine(_incomingDirectory, $"{offer.TransferId:N}.part");
        var finalPath = Path.Combine(_incomingDirectory, IncomingTransfer.SanitiseFileName(offer.FileName));

        // Creating the IncomingTransfer opens the staging file at once. The entry must exist
        // before Accept so that the first chunks have somewhere to go.
        _incoming[(peerId, offer.TransferId)] = new IncomingTransfer(offer, staging, finalPath);

        var args = new FileOfferedEventArgs(peerId, offer);
        FileOffered?.Invoke(this, args);
        // When a handler has taken the offer, nothing more happens until it calls Accept or
        // Reject.
        if (args.Handled) return;

        // With the default settings, a 100 MB offer is accepted. A 300 MB offer is rejected with
        // "files above 256 MB are not accepted automatically", since 268435456 / 1048576 is 256.
        if (_options.AutoAcceptFiles && offer.SizeBytes <= _options.MaxAutoAcceptBytes)
        {
            Accept(peerId, offer.TransferId);
        }
        else
        {
            Reject(peerId, offer.TransferId,
                _options.AutoAcceptFiles
                    ? $"files above {_options.MaxAutoAcceptBytes / (1024 * 1024)} MB are not accepted automatically"
                    : "this client does not accept files automatically");
        }
    }

    private void OnAccept(Guid peerId, Guid transferId)
    {
        // BeginFor stops a repeated accept from the same peer from starting a second stream.
        // Accepts for unknown transfers are ignored.
        if (_outgoing.TryGetValue(transferId, out var transfer) && transfer.BeginFor(peerId))
            _ = StreamToAsync(transfer, peerId);
    }

    private void OnChunk(Guid peerId, FileChunk chunk)
    {
        // Chunks for transfers that are unknown, rejected, cancelled or already failed are dropped
        // silently.
        if (!_incoming.TryGetValue((peerId, chunk.TransferId), out var transfer)) return;
        try
        {
            transfer.Write(chunk);
        }
        catch (Exception error)
        {
            // Any write error, such as an out-of-order chunk or too much data, ends the transfer.
            // It is removed, its staging file is deleted, and Failed is raised.
            _incoming.TryRemove((peerId, chunk.TransferId), out _);
            transfer.Abandon();
            Failed?.Invoke(this, new TransferFailedEventArgs(
                peerId, chunk.TransferId, TransferDirection.Incoming, error.Message));
            return;
        }

        // Progress uses the chunk's own sequence number, so it fires on chunks 0, 8, 16 and so on,
        // and once the offered size is reached.
        if (chunk.Sequence % 8 == 0 || transfer.Received >= transfer.Offer.SizeBytes)
            ReportProgress(peerId, chunk.TransferId, TransferDirection.Incoming,
                transfer.Offer.FileName, transfer.Received, transfer.Offer.SizeBytes);
    }

    private void OnComplete(Guid peerId, FileComplete complete)
    {
        // The entry is removed first, so a repeated FileComplete finds nothing and does nothing.
        if (!_incoming.TryRemove((peerId, complete.TransferId), out var transfer)) return;

        try
        {
            // Finish checks the chunk count, the size and the checksum, and only then moves the
            // file to a visible name.
            var path = transfer.Finish(complete.TotalChunks);
            FileReceived?.Invoke(this, new FileReceivedEventArgs(peerId, transfer.Offer, path));
        }
        catch (Exception error)
        {
            // On any failure in Finish, the staging file is deleted.
            transfer.Abandon();
            Failed?.Invoke(this, new TransferFailedEventArgs(
                peerId, complete.TransferId, TransferDirection.Incoming, error.Message));
        }
    }

    private void OnCancel(Guid peerId, FileCancel cancel)
    {
        if (!_incoming.TryRemove((peerId, cancel.TransferId), out var transfer)) return;

        transfer.Abandon();
        Failed?.Invoke(this, new TransferFailedEventArgs(
            peerId, cancel.TransferId, TransferDirection.Incoming, cancel.Reason));
    }

    /// <summary>Called on the sender's side when an offer is refused or fails.</summary>
    private void OnSenderSideFailure(Guid peerId, Guid transferId, string reason)
    {
        // A refusal counts as delivered, so the transfer can be tidied once every other recipient
        // has finished too.
        if (_outgoing.TryGetValue(transferId, out var transfer))
        {
            transfer.MarkDelivered(peerId);
            TidyUp(transfer);
        }

        // Failed is raised even when the transfer id is no longer known.
        Failed?.Invoke(this, new TransferFailedEventArgs(
            peerId, transferId, TransferDirection.Outgoing, reason));
    }

    /// <summary>
    /// Removes a transfer once every recipient has either finished or been handled,
    /// including recipients who declined without ever receiving the file.
    /// </summary>
    private void TidyUp(OutgoingTransfer transfer)
    {
        // The transfer stays registered while any recipient has neither finished nor refused.
        if (!transfer.IsFinishedEverywhere) return;

        _outgoing.TryRemove(transfer.TransferId, out _);
        transfer.DeleteStagedSource();
    }

    // ─── Helpers ──────────────────────────────────────────────────────────

    /// <summary>Sends one file-transfer payload to a single peer over its link.</summary>
    private async Task SendAsync<T>(T payload, Guid peerId,
        CancellationToken cancellationToken, SendPath path = SendPath.Automatic)
        where T : IPayload
    {
        var link = await _links.OpenLinkAsync(peerId);
        var envelope = SignalEnvelope.Create(_selfId, payload, [peerId]);
        await link.SendAsync(envelope, path, cancellationToken);
    }

    private void ReportProgress(
        Guid peerId, Guid transferId, TransferDirection direction,
        string fileName, long done, long total)
    {
        Progress?.Invoke(this, new TransferProgressEventArgs(peerId, transferId, direction, fileName, done, total));
    }

    /// <summary>
    /// The whole file is read once to produce the hash that is sent in the offer.
    /// </summary>
    private static async Task<byte[]> ComputeHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream, cancellationToken);
    }

    /// <summary>
    /// Only the extension is checked, without regard to case, so "PHOTO.JPG" becomes image/jpeg.
    /// Anything not listed becomes application/octet-stream.
    /// </summary>
    private static string GuessContentType(string fileName)
        => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".txt" or ".log" or ".xml" or ".json" or ".cs" => "text/plain",
            ".zip" => "application/zip",
            _ => "application/octet-stream",
        };

    // ─── Model ────────────────────────────────────────────────────────────

    public ValueTask DisposeAsync()
    {
        // Each Abandon closes the staging file and deletes it.
        foreach (var transfer in _incoming.Values)
            transfer.Abandon();
        _incoming.Clear();

        foreach (var transfer in _outgoing.Values)
        {
            // Cancelling stops the running streams. No FileCancel is sent to peers on this path.
            transfer.Cancellation.Cancel();
            transfer.DeleteStagedSource();
        }
        _outgoing.Clear();

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// One instance is shared by all recipients of an offer. Accepts and stream completions for
    /// different peers may run at the same time, so the per-peer sets are guarded by _gate.
    /// </summary>
    private sealed class OutgoingTransfer
    {
        public required Guid TransferId { get; init; }
        public required string SourcePath { get; init; }

        /// <summary>True for clipboard images, which are staged copies we should clean up.</summary>
        public required bool DeleteSourceWhenDone { get; init; }

        public required long Size { get; init; }
        public required string FileName { get; init; }
        public required Guid[] Recipients { get; init; }

        public byte[] Sha256 { get; set; } = [];
        /// <summary>
        /// A single source serves every recipient, so one cancel stops them all.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = new();

        private readonly HashSet<Guid> _started = [];
        private readonly HashSet<Guid> _finished = [];
        private readonly Lock _gate = new();

        /// <summary>Returns false if streaming to that recipient has already begun.</summary>
        public bool BeginFor(Guid peerId)
        {
            using var hold = _gate.EnterScope();
            // HashSet.Add returns false when the peer is already present, which is how a duplicate
            // start is refused.
            return _started.Add(peerId);
        }

        /// <summary>A recipient has received the file, or declined to accept it.</summary>
        public void MarkDelivered(Guid peerId)
        {
            using var hold = _gate.EnterScope();
            _finished.Add(peerId);
        }

        public bool IsFinishedEverywhere
        {
            get
            {
                using var hold = _gate.EnterScope();
                // An empty recipient list counts as finished straight away, because All over no
                // elements is true.
                return Recipients.All(_finished.Contains);
            }
        }

        public void DeleteStagedSource()
        {
            if (!DeleteSourceWhenDone) return;
            try
            {
                // File.Delete does nothing if the file is already gone. Only an IOException from a
                // file still in use is caught.
                File.Delete(SourcePath);
            }
            catch (IOException)
            {
                // still in use; leave it
            }
        }
    }
}

/// <summary>
/// One file being received. Writes through to a staging file and only becomes
/// visible to the user once it has fully arrived and its checksum matches.
/// </summary>
internal sealed class IncomingTransfer : IDisposable
{
    /// <summary>
    /// The stream stays open from construction until Finish or Abandon disposes it.
    /// </summary>
    private readonly FileStream _stream;
    /// <summary>
    /// Starts at 0 to match the sender's first sequence number, and afterwards equals the number of
    /// chunks accepted.
    /// </summary>
    private int _expectedSequence;
    /// <summary>
    /// The hash is built from the chunks as they are written, so Finish never has to read the file
    /// back.
    /// </summary>
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    /// <summary>
    /// The gate makes Write and Finish run one at a time on the same transfer.
    /// </summary>
    private readonly Lock _gate = new();

    internal IncomingTransfer(FileOffer offer, string stagingPath, string finalPath)
    {
        Offer = offer;
        Path = stagingPath;
        FinalPath = finalPath;
        // File.Create replaces any existing file at the staging path.
        _stream = File.Create(stagingPath);
    }

    internal FileOffer Offer { get; }
    internal string Path { get; }
    internal string FinalPath { get; }
    internal long Received { get; private set; }

    internal static string SanitiseFileName(string name)
    {
        // Any directory part is dropped, so "docs/report.pdf" becomes "report.pdf". After the
        // invalid characters are replaced, spaces and dots are trimmed, so " .notes. " becomes
        // "notes". A name that ends up empty becomes "received".
        var safe = System.IO.Path.GetFileName(name);
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');

        safe = safe.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(safe) ? "received" : safe;
    }

    internal void Write(FileChunk chunk)
    {
        using var hold = _gate.EnterScope();

        // An out-of-order chunk fails the whole transfer. For example, receiving chunk 4 when 3 is
        // expected throws.
        if (chunk.Sequence != _expectedSequence)
            throw new InvalidDataException(
                $"Chunk {chunk.Sequence} arrived when {_expectedSequence} was expected.");

        _expectedSequence++;
        // The running total is checked before writing, so a chunk that would go past the offered
        // size is never written or hashed.
        Received += chunk.Data.Length;

        if (Received > Offer.SizeBytes)
            throw new InvalidDataException("The sender sent more data than it offered.");

        _stream.Write(chunk.Data);
        _hash.AppendData(chunk.Data);
    }

    internal string Finish(int totalChunks)
    {
        using var hold = _gate.EnterScope();

        // For example, a FileComplete that claims 3 chunks when only 2 were written throws here.
        if (totalChunks != _expectedSequence)
            throw new InvalidDataException(
                $"Expected {totalChunks} chunks but received {_expectedSequence}.");

        if (Received != Offer.SizeBytes)
            throw new InvalidDataException(
                $"Expected {Offer.SizeBytes} bytes but received {Received}.");

        // The stream is flushed and closed before the hash check and the move, because the file
        // cannot be moved while it is open.
        _stream.Flush();
        _stream.Dispose();

        var actual = _hash.GetHashAndReset();
        if (!actual.AsSpan().SequenceEqual(Offer.Sha256))
            throw new InvalidDataException("The received file does not match the sender's checksum.");

        return Publish();
    }

    private string Publish()
    {
        try
        {
            // An existing file with the same name is kept: the move fails with an I/O error, as it
            // does for an access error, and the file is saved under a numbered name instead.
            System.IO.File.Move(Path, FinalPath, overwrite: false);
            return FinalPath;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            var fallback = NextFreeName();
            System.IO.File.Move(Path, fallback);
            return fallback;
        }
    }

    private string NextFreeName()
    {
        var directory = System.IO.Path.GetDirectoryName(FinalPath) ?? string.Empty;
        var baseName = System.IO.Path.GetFileNameWithoutExtension(FinalPath);
        var extension = System.IO.Path.GetExtension(FinalPath);

        // "photo.png" is tried as "photo (2).png", then "photo (3).png", and so on up to 999.
        // After that a GUID suffix is used.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = System.IO.Path.Combine(directory, $"{baseName} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }

        return System.IO.Path.Combine(directory, $"{baseName} ({Guid.NewGuid():N}){extension}");
    }

    /// <summary>
    /// Abandon may run after Finish has already disposed the stream, so the disposed and I/O errors
    /// are swallowed.
    /// </summary>
    internal void Abandon()
    {
        try
        {
            _stream.Dispose();
            File.Delete(Path);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // nothing useful to do
        }
    }

    /// <summary>
    /// Dispose only closes the stream and leaves the staging file in place.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}

public sealed class FileOfferedEventArgs(Guid peerId, FileOffer offer) : EventArgs
{
    public Guid PeerId { get; } = peerId;
    public FileOffer Offer { get; } = offer;

    /// <summary>Set true to signal that you are handling the offer yourself (e.g. a prompt).</summary>
    public bool Handled { get; set; }
}

public sealed class TransferProgressEventArgs(
    Guid peerId, Guid transferId, TransferDirection direction,
    string fileName, long transferred, long total) : EventArgs
{
    public Guid PeerId { get; } = peerId;
    public Guid TransferId { get; } = transferId;
    public TransferDirection Direction { get; } = direction;
    public string FileName { get; } = fileName;
    public long TransferredBytes { get; } = transferred;
    public long TotalBytes { get; } = total;

    /// <summary>
    /// For example, 512 of 1024 bytes gives 0.5. A total of 0 gives 0, and overshoot is clamped to
    /// 1.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? Math.Clamp((double)TransferredBytes / TotalBytes, 0, 1) : 0;
}

public sealed class FileReceivedEventArgs(Guid peerId, FileOffer offer, string path) : EventArgs
{
    public Guid PeerId { get; } = peerId;
    public FileOffer Offer { get; } = offer;

    /// <summary>Where the file was saved.</summary>
    public string Path { get; } = path;

    public bool IsInlineImage => Offer.IsInlineImage;
}

public sealed class TransferFailedEventArgs(
    Guid peerId, Guid transferId, TransferDirection direction, string reason) : EventArgs
{
    public Guid PeerId { get; } = peerId;
    public Guid TransferId { get; } = transferId;
    public TransferDirection Direction { get; } = direction;
    public string Reason { get; } = reason;
}

public sealed class TransferOptions
{
    public bool AutoAcceptFiles { get; set; } = true;

    /// <summary>Files above this are declined unless a caller accepts them explicitly. 256 MB.</summary>
    public long MaxAutoAcceptBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>Sending on the ordinary lane pauses while the link holds more than this. 512 KB.</summary>
    public long MaxBufferedBytes { get; set; } = 512L * 1024;

    /// <summary>Files above this go down the bulk lane. 256 KB.</summary>
    public long MaxOrdinaryLaneFileBytes { get; set; } = 256L * 1024;
}
