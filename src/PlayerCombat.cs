/*
 * The owning client moves its player straight from keyboard input, with a timed dash that
 * overrides walking, and reports how many frames pass between the dash key and the first frame of
 * motion. A left click draws a brief local swing quad. For each dummy in range and inside the aim
 * arc, it records the click time in the static PendingHits and sends a hit to the server.
 * DummyEnemy reads that time back when its stagger replicates and turns it into the hit latency
 * shown by NetHud.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

// Gate 0 player: client-driven dash (SPACE) for the input->motion moment, and a
// mouse strike that sends the hit over the normal server RPC path. The visible
// flash plays on click; what the hit-latency instrument clocks is the damage
// landing on the dummy.
public class PlayerCombat : NetworkBehaviour
{
    const float MoveSpeed = 6f;
    const float DashSpeed = 22f;
    const float DashDuration = 0.14f;
    const float DashCooldown = 0.45f;
    const float StrikeRange = 1.6f;
    const float StrikeArcDegrees = 100f;
    const float StrikeCooldown = 0.25f;

    // enemy NetworkObjectId -> click time, read back when the stagger replicates.
    public static readonly Dictionary<ulong, float> PendingHits = new Dictionary<ulong, float>();

    float _dashUntil;
    float _dashReadyAt;
    float _strikeReadyAt;
    Vector2 _dashDir;
    SpriteRenderer _sr;
    /// <summary>
    /// A value of -1 means no dash is being timed; a positive value is the real time of a dash
    /// press still waiting for its first moving frame.
    /// </summary>
    float _pendingInputTime = -1f;

    public override void OnNetworkSpawn()
    {
        _sr = GetComponent<SpriteRenderer>();
        if (_sr.sprite == null) _sr.sprite = ProtoSprites.Square;
        _sr.color = IsOwner ? new Color(0.3f, 0.9f, 1f) : new Color(1f, 0.7f, 0.2f);
    }

    void Update()
    {
        // Only the owning instance reads input, moves or strikes; every other copy of this player
        // skips the whole update.
        if (!IsOwner) return;
        float now = Time.time;

        // Normalising keeps diagonal walking at MoveSpeed, and zero input stays zero.
        var input = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical")).normalized;

        // A dash needs a held direction, so Space pressed while standing still neither dashes nor
        // starts the cooldown.
        if (Input.GetKeyDown(KeyCode.Space) && now >= _dashReadyAt && input != Vector2.zero)
        {
            _pendingInputTime = Time.realtimeSinceStartup;
            _dashDir = input;
            _dashUntil = now + DashDuration;
            _dashReadyAt = now + DashCooldown;
        }

        // While dashing, the stored direction is used and new input is ignored, so a dash covers
        // 22 × 0.14 = 3.08 units.
        Vector2 velocity = now < _dashUntil ? _dashDir * DashSpeed : input * MoveSpeed;
        transform.position += (Vector3)(velocity * Time.deltaTime);

        if (_pendingInputTime > 0f && velocity != Vector2.zero)
        {
            // Elapsed real time divided by this frame's deltaTime, rounded, with Max guarding
            // against a zero deltaTime; a dash moves in the same frame it is pressed, so the usual
            // reading is 0.
            NetHud.ReportInputFrameDelay(
                Mathf.Round((Time.realtimeSinceStartup - _pendingInputTime) / Mathf.Max(Time.deltaTime, 0.0001f)));
            _pendingInputTime = -1f;
        }

        if (Input.GetMouseButtonDown(0) && now >= _strikeReadyAt)
        {
            // The cooldown starts before the hit test, so a click that hits nothing still uses up
            // the next 0.25 s.
            _strikeReadyAt = now + StrikeCooldown;
            Strike();
        }
    }

    void Strike()
    {
        Vector2 mouse = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        Vector2 aim = (mouse - (Vector2)transform.position).normalized;
        StartCoroutine(SwingFlash(aim));

        foreach (var enemy in DummyEnemy.All)
        {
            Vector2 toEnemy = enemy.transform.position - transform.position;
            if (toEnemy.magnitude > StrikeRange) continue;
            // Vector2.Angle is unsigned, so the 100° arc allows 50° on either side of the aim.
            if (Vector2.Angle(aim, toEnemy) > StrikeArcDegrees / 2f) continue;

            // This replaces any earlier pending time for the same dummy, so latency counts from
            // the latest click.
            PendingHits[enemy.NetworkObjectId] = Time.realtimeSinceStartup;
            // Every dummy inside the cone is hit, each knocked away from the player.
            enemy.HitRpc(toEnemy.normalized);
        }
    }

    System.Collections.IEnumerator SwingFlash(Vector2 aim)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive comes with a collider, which is removed so the flash is only visual.
        Destroy(go.GetComponent<Collider>());
        // The quad is centred 0.96 units out and is 1.6 long, so it spans roughly 0.16 to 1.76
        // units along the aim.
        go.transform.position = transform.position + (Vector3)(aim * StrikeRange * 0.6f);
        go.transform.rotation = Quaternion.FromToRotation(Vector3.right, aim);
        go.transform.localScale = new Vector3(StrikeRange, 0.5f, 1f);
        go.GetComponent<Renderer>().material.color = new Color(1f, 1f, 1f, 0.7f);
        // The quad is a plain local object that is never spawned over the network, so only this
        // client sees it.
        yield return new WaitForSeconds(0.07f);
        Destroy(go);
    }
}
