/*
 * Serves globe snapshots: Receive throttles and queues each peer's request, and Pump builds each
 * snapshot with optional terrain and with markers, encodes it and sends it. Per-peer state lives
 * in a ConditionalWeakTable keyed by the peer object, so it goes away with the peer, and allows
 * one queued request per peer at a time. Terrain rasters are built on the thread pool and cached
 * together with the source identity and hydrology flag they were built for, so later snapshots
 * reuse the same bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

/// <summary>One side-bounded generated terrain raster;
/// its pixel identity changes when generated truth
/// changes.</summary>
public readonly struct GlobeTerrainSource
{
    public GlobeTerrainSource(
        object identity,
        bool hasHydrology,
        Func<byte[]> raster)
    {
        Identity = identity ?? throw new ArgumentNullException(
            nameof(identity));
        HasHydrology = hasHydrology;
        Raster = raster ?? throw new ArgumentNullException(
            nameof(raster));
    }

    public object Identity { get; }
    public bool HasHydrology { get; }
    public Func<byte[]> Raster { get; }
}

public sealed class GlobeAuthority
{
    public const int RequestsPerPump = 16;
    private readonly Action<string> warn, error;
    private readonly Func<DateTime> now;
    private readonly ConditionalWeakTable<IServicePeer,RequestState> states = new();
    private readonly ConcurrentQueue<(IServicePeer Peer,bool Terrain)> requests = new();
    private Task<byte[]> terrainTask;
    private object sampledIdentity;
    private bool sampledHydrology;
    public GlobeAuthority(Action<string> warn,Action<string> error,Func<DateTime> now=null)
    { this.warn=warn??throw new ArgumentNullException(nameof(warn)); this.error=error??throw new ArgumentNullException(nameof(error)); this.now=now??(()=>DateTime.UtcNow); }
    public bool Receive(IServicePeer peer,bool permitted,byte[] payload)
    {
        if(peer is null||!peer.Authenticated||!permitted) return false;
        // A request is exactly one byte: 0 asks for markers only, 1 also asks for terrain.
        if(payload is null||payload.Length!=1||payload[0]>1){ warn("[Globe] Invalid request."); return false; }
        var state=states.GetOrCreateValue(peer);
        // Example: a request accepted at t=0 sets Next to 0.9 s; a second one at 0.5 s is refused,
        // as is any request while the first is still queued.
        lock(state){ var time=now(); if(state.Pending||time<state.Next) return false; state.Next=time.AddSeconds(0.9d); state.Pending=true; }
        requests.Enqueue((peer,payload[0]==1)); return true;
    }
    public void Pump(Func<IServicePeer,bool> permitted,Func<GlobeTerrainSource?> terrain,Action<System.Collections.Generic.List<GlobeMarker>> markers,Func<string> markerError=null)
    {
        for(var count=0;count<RequestsPerPump&&requests.TryDequeue(out var request);count++)
        {
            // Pending is cleared before the permission check, so a peer refused here can ask again
            // later.
            var peer=request.Peer; var state=states.GetOrCreateValue(peer); lock(state) state.Pending=false;
            if(!peer.Authenticated||!permitted(peer)) continue;
            var snapshot=new GlobeSnapshot();
            if(request.Terrain) Terrain(snapshot,terrain());
            // When markerError returns text, that error replaces the markers and the marker
            // callback is not called.
            var failure=markerError?.Invoke(); if(failure is null) markers(snapshot.Markers); else snapshot.Error=failure;
            byte[] payload;
            // A snapshot too large to encode is replaced by one that carries only the
            // "snapshot_limit" error.
            try { payload=GlobeProtocol.Encode(snapshot); }
            catch(System.IO.InvalidDataException reason){ warn("[Globe] Snapshot rejected: "+reason.Message); payload=GlobeProtocol.Encode(new GlobeSnapshot { Error="snapshot_limit" }); }
            peer.Send(ServiceReply.GlobeSnapshot,payload);
        }
    }
    /// <summary>
    /// Resets each dropped peer's Pending flag so those peers can send new requests.
    /// </summary>
    public void Clear() { while(requests.TryDequeue(out var request)){ var state=states.GetOrCreateValue(request.Peer); lock(state) state.Pending=false; } }
    private void Terrain(GlobeSnapshot snapshot,GlobeTerrainSource? available)
    {
        if(!available.HasValue){ snapshot.Error="terrain_unavailable"; return; }
        var source=available.Value;
        // Identity is compared by reference. While a build is still running, a changed source is
        // not picked up; a new build starts only after the current one has finished.
        if(terrainTask is null||(terrainTask.IsCompleted&&(sampledHydrology!=source.HasHydrology||!ReferenceEquals(sampledIdentity,source.Identity))))
        { sampledHydrology=source.HasHydrology; sampledIdentity=source.Identity; terrainTask=Task.Run(source.Raster); }
        // A faulted or cancelled build logs and answers "terrain_failed" on every Pump until the
        // source identity or hydrology flag changes.
        if(!terrainTask.IsCompleted) snapshot.Error="preparing";
        else if(terrainTask.Status==TaskStatus.RanToCompletion) snapshot.Terrain=terrainTask.Result;
        else { error("[Globe] Terrain generation failed: "+terrainTask.Exception?.GetBaseException().Message); snapshot.Error="terrain_failed"; }
    }
    private sealed class RequestState { public DateTime Next; public bool Pending; }
}
