/*
 * At startup this signs in anonymously to Unity services, then shows Relay host and join controls
 * until a session runs, after which only the join code is shown. Hosting allocates room for
 * MaxClients, gets a join code, and points the transport at the allocation over DTLS. It then
 * starts the host and has NetHud spawn the enemies. Joining turns a code into an allocation and
 * starts a client the same way. The _busy flag and the signed-in check keep the buttons disabled
 * while a call is pending.
 */
using System;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

// Gate 0 NAT path through Unity Relay. The host calls CreateAllocationAsync to get
// a join code and points the UnityTransport's relay server data at the allocation
// before StartHost(). A client passes that code to JoinAllocationAsync and does the
// same before StartClient(). Launching with -gate0-selftest only checks that an
// allocation and a join code can be obtained, then quits.
public class RelaySession : MonoBehaviour
{
    public NetHud Hud;
    public int MaxClients = 3;

    /// <summary>
    /// This field holds typed text, which is upper-cased every frame and capped at 8 characters by
    /// the text field.
    /// </summary>
    string _joinCodeInput = "";
    string _status = "not signed in";
    bool _busy;
    /// <summary>
    /// This stays empty until hosting gets a code, and a non-empty value is what makes OnGUI
    /// display it.
    /// </summary>
    public string JoinCode { get; private set; } = "";

    /// <summary>
    /// Because this method is async void, its failures are caught here and shown in _status instead
    /// of being lost.
    /// </summary>
    async void Start()
    {
        try
        {
            await UnityServices.InitializeAsync();
            // An existing sign-in is reused rather than repeated.
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            // Only the first six characters of the player id are shown.
            _status = "signed in (player " + AuthenticationService.Instance.PlayerId.Substring(0, 6) + "…)";
            Debug.Log("[Gate0] " + _status);

            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gate0-selftest") >= 0)
                await SelfTestAsync();
        }
        catch (Exception e)
        {
            _status = $"UGS init failed: {e.Message}";
            Debug.LogException(e);
        }
    }

    // Allocate and fetch a join code, log the outcome, then quit.
    async Task SelfTestAsync()
    {
        try
        {
            // A one-slot allocation only proves the service answers and is never used to start a
            // session.
            var alloc = await RelayService.Instance.CreateAllocationAsync(1);
            string code = await RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
            Debug.Log($"[Gate0] RELAY SELFTEST OK region={alloc.Region} code={code}");
        }
        catch (Exception e)
        {
            Debug.Log($"[Gate0] RELAY SELFTEST FAILED: {e.Message}");
            Debug.LogException(e);
        }
        // The method quits whether the self-test passed or failed.
        Application.Quit();
    }

    void OnGUI()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null) return;
        if (nm.IsServer || nm.IsClient)
        {
            if (JoinCode.Length > 0)
            {
                GUILayout.BeginArea(new Rect(10, 300, 420, 60));
                GUILayout.Label("JOIN CODE (read it aloud / cmd+C to copy):");
                // A TextField lets the code be selected and copied, and because its return value
                // is dropped, edits never change JoinCode.
                GUILayout.TextField(JoinCode, 8, GUILayout.Width(120), GUILayout.Height(30));
                GUILayout.EndArea();
            }
            return;
        }

        GUILayout.BeginArea(new Rect(10, 200, 420, 220));
        GUILayout.Label("RELAY — " + _status);
        // Disabling greys out the host button, code field and join button together, and
        // GUI.enabled is reset afterwards so later GUI stays usable.
        GUI.enabled = !_busy && AuthenticationService.Instance != null && AuthenticationService.Instance.IsSignedIn;
        if (GUILayout.Button("HOST via Relay (get join code)", GUILayout.Height(40))) _ = HostAsync();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Code:", GUILayout.Width(45));
        _joinCodeInput = GUILayout.TextField(_joinCodeInput.ToUpperInvariant(), 8, GUILayout.Width(120));
        if (GUILayout.Button("JOIN", GUILayout.Height(30))) _ = JoinAsync(_joinCodeInput.Trim());
        GUILayout.EndHorizontal();
        GUI.enabled = true;
        if (JoinCode.Length > 0)
            GUILayout.Label("JOIN CODE:  " + JoinCode + "   (read it aloud)");
        GUILayout.EndArea();
    }

    public async Task HostAsync()
    {
        _busy = true;
        try
        {
            var nm = NetworkManager.Singleton;
            // The player prefab and simulator are registered before StartHost, so the host's own
            // player is spawned from the right prefab.
            Hud.RegisterForRelay(nm);   // player prefab + simulator, same as a 127.0.0.1 host
            var alloc = await RelayService.Instance.CreateAllocationAsync(MaxClients);
            JoinCode = await RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
            var transport = (UnityTransport)nm.NetworkConfig.NetworkTransport;
            // Relay data must be set before StartHost so the host connects through this
            // allocation; a client uses the same "dtls" type.
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(alloc, "dtls"));
            // Enemies are only spawned once the host has actually started.
            if (!nm.StartHost()) { _status = "StartHost failed"; return; }
            Hud.SpawnEnemiesForRelay();
            _status = "hosting via Relay";
            Debug.Log($"[Gate0] hosting via Relay — JOIN CODE {JoinCode}");
        }
        catch (Exception e)
        {
            _status = $"host failed: {e.Message}";
            Debug.LogException(e);
        }
        finally { _busy = false; }
    }

    public async Task JoinAsync(string code)
    {
        // Wrong-length codes are rejected before _busy is set or the service is called, and the
        // code is checked after Trim.
        if (code.Length != 6) { _status = "join code must be 6 characters"; return; }
        _busy = true;
        try
        {
            var nm = NetworkManager.Singleton;
            Hud.RegisterForRelay(nm);
            var alloc = await RelayService.Instance.JoinAllocationAsync(code);
            var transport = (UnityTransport)nm.NetworkConfig.NetworkTransport;
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(alloc, "dtls"));
            // On failure the method returns early, and finally still clears _busy.
            if (!nm.StartClient()) { _status = "StartClient failed"; return; }
            _status = "joined via Relay";
            Debug.Log($"[Gate0] joined via Relay with code {code}");
        }
        catch (Exception e)
        {
            _status = $"join failed: {e.Message}";
            Debug.LogException(e);
        }
        finally { _busy = false; }
    }
}
