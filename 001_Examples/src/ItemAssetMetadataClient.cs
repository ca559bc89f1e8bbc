/*
 * Fetches the item asset metadata catalog from the server once per session and installs it into
 * AssetPreviewResolver under "item-models". RequestIfNeeded sends the request. Receive feeds each
 * reply chunk to the assembler until a transfer completes or fails. ResetSession clears all
 * progress and the catalog. One lock serializes all three, since the flags, timestamp and
 * assembler are shared static state.
 */
using System;
using System.IO;
using System.Net.Sockets;
using forever.Networking.Assets;
using forever.Networking.NetworkPacket;
using forever.UnityLogger;
public static class ItemAssetMetadataClient
{
    private static readonly object gate = new object(); private static readonly ItemAssetMetadataAssembler assembler = new ItemAssetMetadataAssembler();
    private static DateTime requestedAt = DateTime.MinValue; private static bool requested, complete;
    public static void RequestIfNeeded()
    {
        lock(gate){ DateTime n=DateTime.UtcNow;
            // && binds tighter than ||, so a pending request holds off a new one until
            // TransferTimeout passes. The last test applies even with nothing pending: after any
            // attempt, including a failed send, at least 10 seconds must pass before the next one.
            if(!GameClient.IsConnected||GameClient.NetworkClient==null||string.IsNullOrEmpty(NetEntityUpdateHandler.LocalCharacterId)||complete||requested&&n-requestedAt<ItemAssetMetadataProtocol.TransferTimeout||n-requestedAt<TimeSpan.FromSeconds(10))return;
            assembler.Reset(); requestedAt=n; requested=true;
            try{GameClient.NetworkClient.Send(new NetworkPacket{PacketType=(int)PacketType.ITEM_ASSET_METADATA,PacketData=ItemAssetMetadataProtocol.EncodeRequest(),Flags=1});}
            catch(Exception e) when(e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException){requested=false;UnityLogger.Warn("[ItemAssetMetadata] request send failed: "+e.Message);}
        }
    }
    public static void Receive(byte[] payload)
    {
        lock(gate){ if(!requested || !GameClient.IsConnected)return;
            var r=assembler.Accept(payload,DateTime.UtcNow);
            // An incomplete transfer and a stale one keep the request open to wait for more chunks.
            if(r.Status==ItemAssetMetadataStatus.Incomplete||r.Reason=="stale_transfer")return;
            // From here the transfer is over. A failure leaves complete false, so RequestIfNeeded
            // may try again once 10 seconds have passed since the last request.
            requested=false;
            if(r.Status==ItemAssetMetadataStatus.Complete&&r.Assets!=null){AssetPreviewResolver.ReplaceCatalog("item-models",r.Assets.Assets);complete=true;UnityLogger.Info("[ItemAssetMetadata] authoritative catalog complete: "+r.Assets.Assets.Count+" original BC assets.");}
            else {AssetPreviewResolver.ReplaceCatalog("item-models",Array.Empty<NetAssetData>());UnityLogger.Warn("[ItemAssetMetadata] transfer="+r.TransferId+";validation_failed="+(r.Status==ItemAssetMetadataStatus.Complete?"malformed_content":r.Reason));}
        }
    }
    /// <summary>
    /// requestedAt returns to MinValue so the next RequestIfNeeded is not held back by the
    /// 10-second spacing.
    /// </summary>
    public static void ResetSession(){lock(gate){assembler.Reset();requested=complete=false;requestedAt=DateTime.MinValue;AssetPreviewResolver.ReplaceCatalog("item-models",Array.Empty<NetAssetData>());}}
}
