/*
 * Holds one release's version, size, hash and receipt as public fields.
 */
using System;

namespace JalriNia {
  sealed class WindowsRelease {
    public Version Version;
    public int Size;
    public string Hash;
    public string Receipt;
  }
}
