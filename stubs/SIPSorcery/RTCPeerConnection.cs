/*
 * Stand-in for the SIPSorcery WebRTC library, which no package registry here serves. It holds only
 * the SIPSorcery.Net types and members that BellaVel's IceSession calls, and does their work in a
 * plain way for this machine: the offering end listens on a loopback TCP port that its offer and
 * its trickled host candidate name; the answering end connects to that candidate and proves the
 * session with the offer's ice-ufrag; both data channels ("chat" and "bulk") then travel over that
 * one connection as frames of [channel id][length][bytes]. No STUN, TURN, DTLS or SCTP.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }

public enum SetDescriptionResultEnum { OK, Error }

public enum RTCPeerConnectionState { connected, failed, closed }

public enum RTCIceCandidateType { host, prflx, srflx, relay }

public enum RTCIceProtocol { tcp }

public enum DataChannelPayloadProtocols { Binary }

/// <summary>A STUN or TURN server; not needed on loopback, so the stand-in only carries it.</summary>
public sealed class RTCIceServer
{
    public string urls { get; set; } = "";
    public string username { get; set; } = "";
    public string credential { get; set; } = "";
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = [];
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string sdpMid { get; set; } = "";
    public ushort sdpMLineIndex { get; set; }
}

/// <summary>One candidate, written and read as "candidate:1 1 tcp 1 ADDRESS PORT typ TYPE".</summary>
public sealed class RTCIceCandidate(RTCIceProtocol protocol, string address, int port, RTCIceCandidateType type)
{
    public RTCIceProtocol protocol { get; } = protocol;
    public string address { get; } = address;
    public int port { get; } = port;
    public RTCIceCandidateType type { get; } = type;
    public string candidate => $"candidate:1 1 {protocol} 1 {address} {port} typ {type}";
    public string sdpMid => "0";
    public ushort sdpMLineIndex => 0;

    internal static RTCIceCandidate? Parse(string text)
    {
        string[] f = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return f.Length >= 8 && f[0].StartsWith("candidate:") && Enum.TryParse(f[2], out RTCIceProtocol protocol) &&
               int.TryParse(f[5], out int port) && f[6] == "typ" && Enum.TryParse(f[7], out RTCIceCandidateType type)
            ? new RTCIceCandidate(protocol, f[4], port, type) : null;
    }

    internal static RTCIceCandidate Host(EndPoint? endPoint) => endPoint is IPEndPoint ip
        ? new(RTCIceProtocol.tcp, ip.Address.ToString(), ip.Port, RTCIceCandidateType.host)
        : throw new InvalidOperationException("The connection has no IP endpoint.");
}

/// <summary>The candidate pair the connection settled on.</summary>
public sealed class ChecklistEntry
{
    public RTCIceCandidate? LocalCandidate { get; init; }
    public RTCIceCandidate? RemoteCandidate { get; init; }
}

public sealed class RtpIceChannel
{
    public ChecklistEntry? NominatedEntry { get; internal set; }
}

/// <summary>One labelled channel, multiplexed over its connection's TCP stream.</summary>
public sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _owner;
    private long _buffered;

    internal RTCDataChannel(RTCPeerConnection owner, byte id, string label)
    {
        _owner = owner;
        Id = id;
        this.label = label;
    }

    internal byte Id { get; }
    public string label { get; }
    public bool IsOpened { get; private set; }

    /// <summary>Bytes handed to send that the socket has not yet taken.</summary>
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);

    public event Action? onopen;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(byte[] data)
    {
        if (!IsOpened) throw new InvalidOperationException($"The {label} channel is not open.");
        Interlocked.Add(ref _buffered, data.Length);
        try { _owner.Write(Id, data); }
        finally { Interlocked.Add(ref _buffered, -data.Length); }
    }

    public void close() => IsOpened = false;

    internal void Open()
    {
        IsOpened = true;
        onopen?.Invoke();
    }

    internal void Deliver(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.Binary, data);
}

/// <summary>A direct connection to one peer, negotiated by offer, answer and candidates.</summary>
public sealed class RTCPeerConnection
{
    /// <summary>The frame id of the answering end's first frame, which carries the session's ice-ufrag.</summary>
    private const byte HelloFrame = 255;
    private readonly List<RTCDataChannel> _channels = [];
    private readonly List<RTCIceCandidate> _remoteCandidates = [];
    private readonly RtpIceChannel _ice = new();
    private readonly Lock _writeGate = new();
    private string _ufrag = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    private string[] _remoteLabels = [];
    private TcpListener? _listener;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private bool _answering;
    private int _connecting;
    private int _closed;

    public RTCPeerConnection(RTCConfiguration configuration) { }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;

    public RtpIceChannel GetRtpChannel() => _ice;

    public Task<RTCDataChannel> createDataChannel(string label)
    {
        RTCDataChannel channel = new(this, (byte)_channels.Count, label);
        _channels.Add(channel);
        return Task.FromResult(channel);
    }

    /// <summary>Gathers the one host candidate, a loopback listener, and names it in the offer.</summary>
    public RTCSessionDescriptionInit createOffer()
    {
        _listener ??= new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        string channels = string.Concat(_channels.Select(c => $"a=channel:{c.label}\r\n"));
        return new() { type = RTCSdpType.offer, sdp = $"v=0\r\na=ice-ufrag:{_ufrag}\r\n{channels}a={LocalCandidate().candidate}\r\n" };
    }

    /// <summary>The answer echoes the offer's ice-ufrag, which the answering end proves on connecting.</summary>
    public RTCSessionDescriptionInit createAnswer() => new() { type = RTCSdpType.answer, sdp = $"v=0\r\na=ice-ufrag:{_ufrag}\r\n" };

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        if (description.type == RTCSdpType.offer)
        {
            _ = AcceptAsync();
            onicecandidate?.Invoke(LocalCandidate());
        }
        else
        {
            _answering = true;
            TryConnect();
        }
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        string[] lines = description.sdp.Split('\n', StringSplitOptions.TrimEntries);
        string? ufrag = lines.FirstOrDefault(l => l.StartsWith("a=ice-ufrag:"))?["a=ice-ufrag:".Length..];
        if (string.IsNullOrEmpty(ufrag)) return SetDescriptionResultEnum.Error;
        if (description.type == RTCSdpType.answer) return ufrag == _ufrag ? SetDescriptionResultEnum.OK : SetDescriptionResultEnum.Error;
        _ufrag = ufrag;
        _remoteLabels = [.. lines.Where(l => l.StartsWith("a=channel:")).Select(l => l["a=channel:".Length..])];
        foreach (string line in lines.Where(l => l.StartsWith("a=candidate:")))
            AddCandidate(line[2..]);
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        AddCandidate(candidate.candidate);
        TryConnect();
    }

    public void close() => Close(RTCPeerConnectionState.closed);

    private void AddCandidate(string text)
    {
        if (RTCIceCandidate.Parse(text) is { } candidate)
            lock (_remoteCandidates) _remoteCandidates.Add(candidate);
    }

    private RTCIceCandidate LocalCandidate() => RTCIceCandidate.Host(_listener!.LocalEndpoint);

    private void TryConnect()
    {
        RTCIceCandidate? remote;
        lock (_remoteCandidates) remote = _remoteCandidates.FirstOrDefault();
        if (_answering && remote is not null && Interlocked.Exchange(ref _connecting, 1) == 0)
            _ = ConnectAsync(remote);
    }

    /// <summary>The answering end: connect to the candidate, prove the session, adopt the offered channels.</summary>
    private async Task ConnectAsync(RTCIceCandidate remote)
    {
        try
        {
            _tcp = new TcpClient(AddressFamily.InterNetwork);
            await _tcp.ConnectAsync(remote.address, remote.port);
            _stream = _tcp.GetStream();
            Write(HelloFrame, Encoding.UTF8.GetBytes(_ufrag));
            for (int i = 0; i < _remoteLabels.Length; i++) _channels.Add(new(this, (byte)i, _remoteLabels[i]));
            Connected(_tcp.Client);
            foreach (RTCDataChannel channel in _channels)
            {
                channel.Open();
                ondatachannel?.Invoke(channel);
            }
            await ReadAsync(_stream);
        }
        catch (Exception) { Close(RTCPeerConnectionState.failed); }
    }

    /// <summary>The offering end: take the first connection that proves this session's ice-ufrag.</summary>
    private async Task AcceptAsync()
    {
        try
        {
            while (_tcp is null)
            {
                TcpClient client = await _listener!.AcceptTcpClientAsync();
                (byte id, byte[] data) = await ReadFrameAsync(client.GetStream());
                if (id == HelloFrame && Encoding.UTF8.GetString(data) == _ufrag) _tcp = client;
                else client.Dispose();
            }
            _listener!.Stop();
            _stream = _tcp.GetStream();
            Connected(_tcp.Client);
            foreach (RTCDataChannel channel in _channels) channel.Open();
            await ReadAsync(_stream);
        }
        catch (Exception) { Close(RTCPeerConnectionState.failed); }
    }

    private void Connected(Socket socket)
    {
        _ice.NominatedEntry = new() { LocalCandidate = RTCIceCandidate.Host(socket.LocalEndPoint), RemoteCandidate = RTCIceCandidate.Host(socket.RemoteEndPoint) };
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
    }

    private async Task ReadAsync(NetworkStream stream)
    {
        while (true)
        {
            (byte id, byte[] data) = await ReadFrameAsync(stream);
            if (id < _channels.Count) _channels[id].Deliver(data);
        }
    }

    private static async Task<(byte Id, byte[] Data)> ReadFrameAsync(NetworkStream stream)
    {
        byte[] header = new byte[5];
        await stream.ReadExactlyAsync(header);
        byte[] data = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
        await stream.ReadExactlyAsync(data);
        return (header[0], data);
    }

    internal void Write(byte id, byte[] data)
    {
        byte[] header = new byte[5];
        header[0] = id;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), data.Length);
        using (_writeGate.EnterScope())
        {
            NetworkStream stream = _stream ?? throw new InvalidOperationException("The connection is not established.");
            stream.Write(header);
            stream.Write(data);
        }
    }

    /// <summary>Ends the connection once: a local close or the peer's end is closed, a broken one failed.</summary>
    private void Close(RTCPeerConnectionState state)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        foreach (RTCDataChannel channel in _channels) channel.close();
        _listener?.Stop();
        _tcp?.Dispose();
        onconnectionstatechange?.Invoke(state);
    }
}
