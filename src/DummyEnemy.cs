using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

// Gate 0 dummy enemy: chases the nearest player, spreads out from other
// dummies, and on being struck takes a knockback and flashes - the
// hit->stagger instrument rides that flash.
public class DummyEnemy : NetworkBehaviour
{
    /// <summary>
    /// Every spawned dummy is listed on every peer, because OnNetworkSpawn runs on each one. Strike
    /// and Separation iterate this list.
    /// </summary>
    public static readonly List<DummyEnemy> All = new List<DummyEnemy>();

    const float ChaseSpeed = 1.6f;
    const float KnockbackDistance = 0.8f;
    const float StopDistance = 1.1f;
    const float SeparationRadius = 1f;
    const float SeparationSpeed = 2.5f;
    const float AggroSeconds = 4f;

    // Server-bumped on every landed hit; replicates the stagger flash to every client.
    readonly NetworkVariable<int> _staggerNonce = new NetworkVariable<int>();

    SpriteRenderer _sr;
    ulong _aggroClientId;
    float _aggroUntil;
    float _staggerFlashUntil;

    public override void OnNetworkSpawn()
    {
        All.Add(this);
        _sr = GetComponent<SpriteRenderer>();
        // A sprite set on the prefab is kept; only an empty renderer gets the runtime circle.
        if (_sr.sprite == null) _sr.sprite = ProtoSprites.Circle;
        _sr.color = new Color(0.85f, 0.25f, 0.3f);
        // The handler fires on every peer when the server bumps the nonce, so all of them show the
        // flash.
        _staggerNonce.OnValueChanged += OnStaggered;
    }

    public override void OnNetworkDespawn() => All.Remove(this);

    void Update()
    {
        // Only the server moves dummies. Movement pauses while the flash lasts, so the knockback
        // is not eaten straight away by the chase.
        if (IsServer && Time.time > _staggerFlashUntil)
        {
            var target = FindNearestPlayer();
            if (target != null)
            {
                // Stopping short of StopDistance keeps a dummy from sitting exactly on a player.
                if (Vector3.Distance(transform.position, target.position) > StopDistance)
                    transform.position = Vector3.MoveTowards(
                        transform.position, target.position, ChaseSpeed * Time.deltaTime);
            }
            transform.position += (Vector3)(Separation() * SeparationSpeed * Time.deltaTime);
        }

        // Every instance flashes white while staggered.
        if (_sr != null)
            _sr.color = Time.time < _staggerFlashUntil
                ? Color.white
                : new Color(0.85f, 0.25f, 0.3f);
    }

    // Sent to the server by whoever struck it. The landed stagger then reaches
    // every client by variable replication.
    [Rpc(SendTo.Server)]
    public void HitRpc(Vector2 knockDir, RpcParams rpcParams = default)
    {
        // The striker holds aggro for AggroSeconds, measured from the latest hit.
        _aggroClientId = rpcParams.Receive.SenderClientId;
        _aggroUntil = Time.time + AggroSeconds;
        // NaN or infinite input would poison the position, so it becomes no knockback at all.
        if (float.IsNaN(knockDir.x) || float.IsNaN(knockDir.y)
            || float.IsInfinity(knockDir.x) || float.IsInfinity(knockDir.y))
            knockDir = Vector2.zero;
        // Clamping caps one push at KnockbackDistance, 0.8 units, whatever length the caller
        // sends.
        knockDir = Vector2.ClampMagnitude(knockDir, 1f);
        transform.position += (Vector3)(knockDir * KnockbackDistance);
        // Any change replicates. The value itself is never read, so wrapping past int.MaxValue
        // makes no difference.
        _staggerNonce.Value++;
    }

    void OnStaggered(int _, int __)
    {
        _staggerFlashUntil = Time.time + 0.15f;

        // Only the peer that clicked holds an entry, so only that peer reports a latency. The
        // entry is removed so a later stagger from someone else is not timed against a stale
        // click.
        if (PlayerCombat.PendingHits.TryGetValue(NetworkObjectId, out float sent))
        {
            NetHud.ReportHitLatency(Time.realtimeSinceStartup - sent);
            PlayerCombat.PendingHits.Remove(NetworkObjectId);
        }
    }

    // Vector2.zero when no other dummy is within SeparationRadius.
    Vector2 Separation()
    {
        var push = Vector2.zero;
        foreach (var other in All)
        {
            if (other == this) continue;
            var away = (Vector2)(transform.position - other.transform.position);
            float d = away.magnitude;
            // The push falls off linearly: at d = 0.5 with radius 1 it is half strength. Stacked
            // dummies closer than 0.01 get a random push, because their normalized direction is
            // undefined.
            if (d < SeparationRadius)
                push += d < 0.01f
                    ? Random.insideUnitCircle
                    : away.normalized * (1f - d / SeparationRadius);
        }
        return push;
    }

    // Aggro holder until it lapses, then the nearest connected player. Server only.
    Transform FindNearestPlayer()
    {
        // The aggro holder stays the target while it is still connected and has a player object.
        // Otherwise the nearest player is chosen by squared distance.
        if (Time.time < _aggroUntil
            && NetworkManager.Singleton.ConnectedClients.TryGetValue(_aggroClientId, out var aggro)
            && aggro.PlayerObject != null)
            return aggro.PlayerObject.transform;

        Transform best = null;
        float bestSqr = float.MaxValue;
        foreach (var client in NetworkManager.Singleton.ConnectedClients)
        {
            var p = client.Value.PlayerObject;
            if (p == null) continue;
            float sqr = (p.transform.position - transform.position).sqrMagnitude;
            if (sqr < bestSqr) { bestSqr = sqr; best = p.transform; }
        }
        return best;
    }
}
