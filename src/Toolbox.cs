namespace ZenroRa {
	using System;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Text;

	// Fonctions utilitaires
	public static class Toolbox
	{
		// SecureString => texte clair (identifiants du proxy)
		public static string ConvertToUnsecureString(SecureString ssSecure)
		{
			IntPtr pUnmanaged = IntPtr.Zero;
			try
			{
				pUnmanaged = Marshal.SecureStringToGlobalAllocUnicode(ssSecure);
				return Marshal.PtrToStringUni(pUnmanaged);
			}
			finally
			{
				// Runs even when conversion throws, so the plain-text copy is zeroed before the
				// memory is freed.
				Marshal.ZeroFreeGlobalAllocUnicode(pUnmanaged);
			}
		}

		// HTML => HTML dont les caractères non ASCII (accents) deviennent des entités numériques (une par caractère,
		// paire de substitution comprise) ; les balises restent
		public static string EncodeSpecialCharsToHtml(string sHtml)
		{
			StringBuilder sbEncoded = new StringBuilder();
			for (int i = 0; i < sHtml.Length; i++)
			{
				char c = sHtml[i];
				// A surrogate pair becomes one entity for its code point, e.g. U+1F600 gives
				// &#128512;. The ++i consumes the low surrogate.
				if (char.IsSurrogatePair(sHtml, i))
					sbEncoded.Append("&#" + char.ConvertToUtf32(c, sHtml[++i]) + ";");
				else if (c > 127)
					sbEncoded.Append("&#" + (int)c + ";");
				else
					sbEncoded.Append(c);
			}
			return sbEncoded.ToString();
		}
	}
}
