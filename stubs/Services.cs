// Stand-in for Unity Gaming Services (Core, Authentication, Relay), which can't be had here: the
// sign-in service and the Relay server are not rebuilt. Every call completes at once. Relay join
// codes are kept as files under the system temp folder, so a second process on this machine can
// join a code that the first one was issued.
using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();
        public string PlayerId { get; private set; }
        public bool IsSignedIn => PlayerId != null;

        // Each anonymous sign-in is a new player.
        public Task SignInAnonymouslyAsync()
        {
            PlayerId = Guid.NewGuid().ToString("N");
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Relay
{
    using Unity.Services.Relay.Models;

    public class RelayService
    {
        const string CodeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        static readonly string CodeFolder = Path.Combine(Path.GetTempPath(), "gate0-relay-codes");

        public static RelayService Instance { get; } = new RelayService();

        public Task<Allocation> CreateAllocationAsync(int maxConnections) =>
            Task.FromResult(new Allocation { AllocationId = Guid.NewGuid(), Region = "local" });

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            var chars = new char[6];
            for (int i = 0; i < chars.Length; i++) chars[i] = CodeChars[System.Random.Shared.Next(CodeChars.Length)];
            string code = new string(chars);
            Directory.CreateDirectory(CodeFolder);
            File.WriteAllText(Path.Combine(CodeFolder, code), allocationId.ToString());
            return Task.FromResult(code);
        }

        // Only a code that this stand-in issued can be joined.
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            var file = Path.Combine(CodeFolder, joinCode);
            if (!File.Exists(file)) throw new ArgumentException($"no allocation for join code {joinCode}");
            return Task.FromResult(new JoinAllocation { AllocationId = Guid.Parse(File.ReadAllText(file)), Region = "local" });
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        public Guid AllocationId;
        public string Region;
    }

    public class JoinAllocation : Allocation { }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType) =>
            new RelayServerData { AllocationId = allocation.AllocationId, ConnectionType = connectionType };
    }
}
