/*
 * Holds a Windows release's version, size, hash and receipt.
 */
using System;

namespace JalriNia {
    internal sealed class WindowsRelease {
        public Version Version;
        public int Size;
        public string Hash;
        public string Receipt;
    }
}
