using System;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Markup;

[assembly:AssemblyDescription("Entity Framework Data Source library for VelteNor ObservableLINQ. ObservableLINQ simplifies writing code by removing the need for state synchronization.")]
[assembly: AssemblyProduct("VelteNor ObservableLINQ")]
[assembly: AssemblyCompany("GrapeCity, Inc.")]
[assembly: AssemblyTitle("VelteNor Entity Framework Data Source eis")]
[assembly: AssemblyCopyright("Copyright (c) GrapeCity, Inc.  All rights reserved.")]
[assembly: ComVisible(false)]


[assembly: CLSCompliant(false)]
[assembly: AllowPartiallyTrustedCallers]

[assembly: AssemblyVersion("4.8.20251.708")]

[assembly: NeutralResourcesLanguage("en")]
[assembly: InternalsVisibleTo(@"C1.LiveLinq.UnitTest.4, PublicKey=00240000048000009400000006020000002400005253413100040000010001001f402e40e0e0a6a8035e1102586baf3bae35c1732bfca82669be2a005a2cbdb15194ea4e6fbeb66774245ec99ced0d180c167bf0c181f5f14e20ebb404cfa0b207f4561191c9974c7ac2ebc7a2926e391a16e758b2a447aa39612c9125c5c48c734e5a5bcbf7bd9dac4ad45f7f1df02af168c90b76d85cfd3e951b21f370e5")]
[assembly: TypeLibVersion(1, 0)]
[assembly: XmlnsDefinition("http://schemas.veltenor.com/winfx/2006/xaml/livelinq", "C1.LiveLinq")]
[assembly: XmlnsDefinition("http://schemas.veltenor.com/winfx/2006/xaml/livelinq/data", "C1.LiveLinq.EntityFramework")]
[assembly: XmlnsPrefix("http://schemas.veltenor.com/winfx/2006/xaml/livelinq/data", "CL")]

internal static class C1LiveLinqAssemblyInfo {
	private static byte[] GetByteArray(string hexString) {
		var buffer = new byte[hexString.Length / 2];
		for (var i = 0; i < hexString.Length; i += 2)
			buffer[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
		return buffer;
	}
	public static readonly System.Collections.ObjectModel.ReadOnlyCollection<byte> PublicKeyBytes = new System.Collections.ObjectModel.ReadOnlyCollection<byte>(GetByteArray("002400000480000094000000060200000024000052534131000400000100010023b9b2d3b36efcb04345ccbdaef26825b548508dbfb668c86524ea4a1065690a8b8cfea778f2668234a37f947de9b74073a2d1665de8397ca55d36f1f38b6a5dab5e4de0b4bdf5fe7d172e51e16ec4f58dde32c441257c5dc6b8d2e5cddba6da852127efc6d3a6544c4a4e7f8902040def97f316a33536a3ce3c255d5cf831c9"));
	public const string ProductDescription = "VelteNor Entity Framework Data Source eis";
	public const string ProductName = "C1.LiveLinq.4";
	public const string ProductVersion = "4.0.20143.114";
	public const string PublicKeyHex = "002400000480000094000000060200000024000052534131000400000100010023b9b2d3b36efcb04345ccbdaef26825b548508dbfb668c86524ea4a1065690a8b8cfea778f2668234a37f947de9b74073a2d1665de8397ca55d36f1f38b6a5dab5e4de0b4bdf5fe7d172e51e16ec4f58dde32c441257c5dc6b8d2e5cddba6da852127efc6d3a6544c4a4e7f8902040def97f316a33536a3ce3c255d5cf831c9";
}
