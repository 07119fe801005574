/*
 * Record types that carry the parameters returned for a connection. ConnectionInfo holds generic
 * host, port, credential and URI fields, and its AwgConfig property nests an AwgClientConfig whose
 * properties are grouped into [Interface], [Peer] and Amnezia extra sections. Both constructors
 * give non-nullable strings a starting value, so a record built with only some properties set
 * never holds null in those strings.
 */
using System.Text.Json.Serialization;

namespace ElroRen.Core.Models;

/// <summary>
/// Ответ POST /connect — параметры подключения.
/// </summary>
public sealed record ConnectionInfo
{
    public ConnectionInfo()
    {
        // This runs before any initializer or deserializer assigns Protocol, so "trusttunnel"
        // stays only when no other value is supplied.
        Protocol = "trusttunnel";
    }

    public string Protocol { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? Cert { get; init; }
    public string? ConnectUri { get; init; }
    /// <summary>App: connection.qr_url.</summary>
    public string? QrUrl { get; init; }

    /// <summary>Полная секция [Interface]+[Peer] для AmneziaWG. Null для TrustTunnel.</summary>
    public AwgClientConfig? AwgConfig { get; init; }
}

/// <summary>
/// Структурированный AmneziaWG-клиентский конфиг.
/// </summary>
public sealed record AwgClientConfig
{
    public AwgClientConfig()
    {
        PrivateKey      = "";
        Address         = "";
        // Dns and AllowedIps start with usable values, while the key, address and endpoint strings
        // start empty.
        Dns             = "1.1.1.1";
        PeerPublicKey   = "";
        PresharedKey    = "";
        Endpoint        = "";
        AllowedIps      = "0.0.0.0/0";
    }

    // ── [Interface] ──────────────────────────────────────────────────────────
    public string PrivateKey      { get; init; }
    public string Address         { get; init; }
    public string Dns             { get; init; }
    /// <summary>
    /// Mtu and PersistentKeepalive are not set in the constructor, so they are 0 unless supplied.
    /// </summary>
    public int    Mtu             { get; init; }

    // ── [Peer] ───────────────────────────────────────────────────────────────
    public string PeerPublicKey        { get; init; }
    public string PresharedKey         { get; init; }
    public string Endpoint             { get; init; }
    public string AllowedIps           { get; init; }
    public int    PersistentKeepalive  { get; init; }

    // ── [Amnezia extras] ────────────────────────────────────────────────────
    public int  Jc   { get; init; }
    public int  Jmin { get; init; }
    public int  Jmax { get; init; }
    public int  S1   { get; init; }
    public int  S2   { get; init; }

    /// <summary>
    /// H1 to H4 are long while the other extras are int, so they can hold values above
    /// int.MaxValue.
    /// </summary>
    public long H1   { get; init; }
    public long H2   { get; init; }
    public long H3   { get; init; }
    public long H4   { get; init; }
}
