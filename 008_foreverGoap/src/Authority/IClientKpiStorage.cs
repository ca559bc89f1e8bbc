using System;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority
{
    /// <summary>Where ClientKpiAuthority stores accepted client reports; disposed when its store loop ends.</summary>
    public interface IClientKpiStorage : IDisposable
    {
        Task CreateAsync(ClientKpiReport report, CancellationToken ct);
    }
}
