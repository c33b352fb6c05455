//Stand-in for MOVEit Transfer: the in-memory state behind MoveItServerApp's routes.
using System.Collections.Generic;

namespace MoveItServer
{
    public class MoveItStore
    {
        public HashSet<string> AccessTokens { get; } = new HashSet<string>();
        public HashSet<string> RefreshTokens { get; } = new HashSet<string>();
        //File id to its folder id, name and bytes
        public Dictionary<string, (string Folder, string Name, byte[] Bytes)> Files { get; } = new Dictionary<string, (string Folder, string Name, byte[] Bytes)>();
    }
}
