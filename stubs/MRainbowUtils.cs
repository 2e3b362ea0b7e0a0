using System;

// Stand-in for the license server maker's license-code library, which no registry serves.
// It refuses every license code; only this computer's locking code is worked out.
public static class MRainbowUtils
{
  public static bool decodeLicenseString(string licenseCode, out string username, out string ignored, out string lockingCode)
  {
    // No decoder: every license code is refused.
    username = null;
    ignored = null;
    lockingCode = null;
    return false;
  }

  public static int getLockingCode(uint lockingCode, out uint realLockingCode)
  {
    realLockingCode = 0;
    return 1;
  }

  public static string getNewLockingCode(uint lockingCodeBase)
  {
    // A hash of the base and this computer's name, so each computer and base has its own code.
    uint hash = 2166136261 ^ lockingCodeBase;
    foreach (char c in Environment.MachineName)
    {
      hash = (hash ^ c) * 16777619;
    }
    return string.Format("*{0:X}", hash);
  }
}
