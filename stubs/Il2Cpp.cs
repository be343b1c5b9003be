// Stand-in for the Il2Cpp interop layer (object base with a native pointer, Il2CppSystem.Object,
// managed-to-native arrays) and for the FishNet network library's types that src/ uses.
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;

        /// <summary>The object's native address: a distinct value per object.</summary>
        public nint Pointer { get; } = (nint)Interlocked.Increment(ref _next);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        internal readonly T[] Items;
        public Il2CppStructArray(T[] items) { Items = (T[])items.Clone(); }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        /// <summary>The runtime type, as the native side names it.</summary>
        public System.Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        /// <summary>True on the host (and in single player); set by the host program.</summary>
        public static bool IsServer { get; set; } = true;
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        public int ClientId { get; set; }
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public int ObjectId { get; set; }
    }
}
