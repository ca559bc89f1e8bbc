/*
 * Plays positional jump sounds for character sound events that arrive from the network. Receive
 * runs on the socket thread, decodes each payload and pushes it onto a static bounded queue.
 * Update drains that queue on the main thread, drops stale events per character by sequence
 * number, updates the counters, and spawns a short-lived 3D AudioSource for events within Distance
 * of this object. OnDestroy empties the queue, destroys live emitters and resets the counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using UnityEngine;

public sealed class SoundPlayer : MonoBehaviour
{
    /// <summary>
    /// Static, so events received while no player exists wait here; Receive keeps it near 128
    /// entries.
    /// </summary>
    private static readonly ConcurrentQueue<CharacterSound> pending = new ConcurrentQueue<CharacterSound>();
    /// <summary>
    /// Highest sequence seen per character id.
    /// </summary>
    private readonly Dictionary<Guid, int> played = new Dictionary<Guid, int>();
    private readonly List<GameObject> emitters = new List<GameObject>();
    private AudioClip jump;

    public static int ReceivedEvents { get; private set; }
    public static int PlayedEvents { get; private set; }
    public static int RemoteEvents { get; private set; }

    // Maximum emitter distance in meters (5–100, default 35), read from the ui/audioDistance setting.
    public static float Distance
    {
        get
        {
            var raw = UserSettings.Get("ui", "audioDistance");
            // For example, "150" gives 100, "2" gives 5, and "abc", NaN or infinity give 35.
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance) && !float.IsNaN(distance) && !float.IsInfinity(distance)
                ? Mathf.Clamp(distance, 5f, 100f)
                : 35f;
        }
    }

    // Socket thread: decode and enqueue only; Unity APIs run in Update().
    public static void Receive(byte[] payload)
    {
        try
        {
            var sound = CharacterSound.Decode(payload);
            // At the limit, new events are dropped and the older queued ones are kept.
            if (pending.Count < 128) pending.Enqueue(sound);
            else forever.UnityLogger.UnityLogger.Warn("[SoundPlayer] Sound queue full.");
        }
        catch (FormatException ex) { forever.UnityLogger.UnityLogger.Warn("[SoundPlayer] " + ex.Message); }
    }

    private void Awake()
    {
        jump = Resources.Load<AudioClip>("Audio/jumppp11");
        if (jump == null) forever.UnityLogger.UnityLogger.Error("[SoundPlayer] Missing jump audio Audio/jumppp11.");
    }

    private void Update()
    {
        // Removes entries whose GameObjects were already destroyed by their timer, using Unity's
        // null check.
        emitters.RemoveAll(item => item == null);
        while (pending.TryDequeue(out var sound))
        {
            // Skips any event whose sequence is not above the last one for that character. After
            // 7, a 7 or a 5 is skipped and an 8 plays.
            if (played.TryGetValue(sound.CharacterId, out var last) && sound.Sequence <= last) continue;
            // Clearing forgets every character's sequence, so one older event per character can
            // slip through afterward.
            if (played.Count >= 4096 && !played.ContainsKey(sound.CharacterId)) played.Clear(); // cap entries if characters are deleted
            played[sound.CharacterId] = sound.Sequence;
            ReceivedEvents++;
            if (sound.CharacterId.ToString() != NetEntityUpdateHandler.LocalCharacterId) RemoteEvents++;
            var position = FloatingOrigin.ToLocal(new Vector3(sound.X, sound.Y, sound.Z));
            // Out-of-range events still count as received. Squared lengths are compared, so a
            // Distance of 35 means a limit of 1225.
            if (jump == null || (transform.position - position).sqrMagnitude > Distance * Distance) continue;
            var emitter = new GameObject("CharacterJumpAudio");
            emitter.transform.position = position;
            var source = emitter.AddComponent<AudioSource>();
            source.playOnAwake = false; source.clip = jump; source.spatialBlend = 1f;
            source.dopplerLevel = 0f; source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f; source.maxDistance = Distance;
            source.Play(); PlayedEvents++; emitters.Add(emitter);
            // Destroys the emitter 0.1 s after the clip finishes.
            Destroy(emitter, jump.length + .1f);
        }
    }

    private void OnDestroy()
    {
        while (pending.TryDequeue(out _)) { }
        foreach (var emitter in emitters) if (emitter != null) Destroy(emitter);
        emitters.Clear(); played.Clear(); PlayedEvents = RemoteEvents = ReceivedEvents = 0;
    }
}
