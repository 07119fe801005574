using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElroRen.Service.Cores;

public enum TtSignal
{
    None,
    Connected,
    RecoveryAnnounced,
    Recovered,
    Dropped,
    RecoveryTimedOut
}
