/*
 * Holds compile-time constants that identify the Windows App SDK release the program is built
 * against and the runtime it needs: release numbers, channel and tags here, then the runtime's
 * publisher, its four-part version and the package family names of its framework, main, singleton
 * and per-architecture packages. Every member is a const, so the compiler puts each value directly
 * where it is used and nothing is read at run time. Changing a value therefore only takes effect
 * once the code that uses it is rebuilt.
 */
namespace Microsoft.WindowsAppSDK {
    /// <summary>
    /// Release describes the SDK release line. The runtime's own version numbers live separately in
    /// Runtime.Version and differ from these.
    /// </summary>
    internal class Release {
        /// <summary>
        /// Major, Minor and Patch together give release 1.5.1.
        /// </summary>
        internal const ushort Major = 1;
        internal const ushort Minor = 5;
        internal const ushort Patch = 1;
        /// <summary>
        /// Packs Major and Minor into one number, with Major in the upper 16 bits and Minor in the
        /// lower: 1 × 65536 + 5 = 65541. If Major or Minor changes, this must change with them.
        /// </summary>
        internal const uint MajorMinor = 65541;
        /// <summary>
        /// Names the release channel this build belongs to, as a plain string.
        /// </summary>
        internal const string Channel = "stable";
        /// <summary>
        /// The four tag strings come in plain and formatted forms, each in a full and a short
        /// variant, and they are meant to be read in matching pairs.
        /// </summary>
        internal const string VersionTag = "";
        internal const string VersionShortTag = "";
        internal const string FormattedVersionTag = "";
        internal const string FormattedVersionShortTag = "";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime {
    /// <summary>
    /// Windows App Runtime Identity
    /// </summary>
    internal class Identity {
        /// <summary>
        /// Publisher Name
        /// </summary>
        internal const string Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";

        /// <summary>
        /// Publisher ID
        /// </summary>
        internal const string PublisherId = @"8wekyb3d8bbwe";
    }

    /// <summary>
    /// Windows App Runtime Version
    /// </summary>
    internal class Version {
        /// <summary>
        /// Version: Major
        /// </summary>
        internal const ushort Major = 5001;

        /// <summary>
        /// Version: Minor
        /// </summary>
        internal const ushort Minor = 373;

        /// <summary>
        /// Version: Build
        /// </summary>
        internal const ushort Build = 1736;

        /// <summary>
        /// Version: Revision
        /// </summary>
        internal const ushort Revision = 0;

        /// <summary>
        /// Version: UInt64
        /// </summary>
        internal const ulong UInt64 = 1407657960666562560;

        /// <summary>
        /// Version: Quad-String ... unpackaged Major.Minor.Build.Revision
        /// </summary>
        internal const string DotQuadString = "5001.373.1736.0";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages
{
    /// <summary>
    /// Name of the Windows App Runtime Framework Package (at the given version)
    /// </summary>
    internal class Framework
    {
        /// <summary>
        /// Package Family Name
        /// </summary>
        internal const string PackageFamilyName = @"Microsoft.WindowsAppRuntime.1.5_8wekyb3d8bbwe";
    }

    /// <summary>
    /// Name of the Windows App Runtime Main Package (at the given version)
    /// </summary>
    internal class Main
    {
        /// <summary>
        /// Package Family Name
        /// </summary>
        internal const string PackageFamilyName = @"MicrosoftCorporationII.WinAppRuntime.Main.1.5_8wekyb3d8bbwe";
    }

    /// <summary>
    /// Name of the Windows App Runtime Singleton Package (at the given version)
    /// </summary>
    internal class Singleton
    {
        /// <summary>
        /// Package Family Name
        /// </summary>
        internal const string PackageFamilyName = @"MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM
{
    /// <summary>
    /// Name of the Windows App Runtime DDLM Package for x86 (at the given version)
    /// </summary>
    internal class X86
    {
        /// <summary>
        /// Package Family Name
        /// </summary>
        internal const string PackageFamilyName = @"Microsoft.WinAppRuntime.DDLM.5001.373.1736.0-x8_8wekyb3d8bbwe";
    }

    /// <summary>
    /// Name of the Windows App Runtime DDLM Package for x64 (at the given version)
    /// </summary>
    internal class X64
    {
        /// <summary>
        /// Package Family Name
        /// </summary>
        internal const string PackageFamilyName = @"Microsoft.WinAppRuntime.DDLM.5001.373.1736.0-x6_8wekyb3d8bbwe";
    }

    /// <summary>
    /// Name of the Windows App Runtime DDLM Package for Arm64 (at the given version)
    /// </summary>
    internal class Arm64
    {
        /// <summary>
        /// Package Family Name
        /// </summary>
        internal const string PackageFamilyName = @"Microsoft.WinAppRuntime.DDLM.5001.373.1736.0-a6_8wekyb3d8bbwe";
    }
}
