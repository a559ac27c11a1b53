/*
 * Installs a root certificate embedded as PEM text into the Windows trusted root store, reports
 * whether it is installed, or removes it, and ends with a localized message box and a process exit
 * code. Main reads the flags, loads the certificate and compares its SHA-256 hash with a fixed
 * fingerprint before it touches any store. Machine-wide work runs in the /machine or
 * /machine-remove mode, either by calling Main again in-process when already an administrator, or
 * by relaunching this executable with the runas verb. The inner run's exit code decides the outer
 * run's message. The static fields lang, logPath and silent are set at startup and shared by that
 * recursive call and by all helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/**
* EVLADOR Certificate Setup - runs once on a computer, installs the certificate
* that makes the devices open over HTTPS without the
* "not trustworthy" warning.
**/
static class CertSetup
{
	private const string BRAND = "EVLADOR";
	/// <summary>
	/// Colon-separated uppercase hex, the same format Sha256Hex produces, so Main can compare the
	/// two with plain string equality.
	/// </summary>
	private const string SHA256_FP  = "C5:3D:BD:11:B2:EC:35:93:16:83:84:96:8E:98:2E:4E:F5:65:23:3A:A7:9A:E8:5F:7C:DF:03:EA:80:6E:86:FA";
	/// <summary>
	/// The line layout does not matter: LoadRoot strips the armor lines and all whitespace,
	/// including these CRLF breaks, before base64-decoding.
	/// </summary>
	private const string PEM =
		"-----BEGIN CERTIFICATE-----\r\n" +
		"MIIFqTCCA5GgAwIBAgIULc6ipK6ijc72WZrBFi4YiR8PTq8wDQYJKoZIhvcNAQEL\r\n" +
		"BQAwKjEaMBgGA1UEAwwRS0RUIExvY2FsIFJvb3QgQ0ExDDAKBgNVBAoMA0tEVDAg\r\n" +
		"Fw0yNjA5MjAxMzA0MDJaGA8yMDUxMDkyMDEzMDQwMlowKjEaMBgGA1UEAwwRS0RU\r\n" +
		"IExvY2FsIFJvb3QgQ0ExDDAKBgNVBAoMA0tEVDCCAiIwDQYJKoZIhvcNAQEBBQAD\r\n" +
		"ggIPADCCAgoCggIBALISUuxlz8gx4ngHCBk9SOjQehx9buSTCH66GoJaqlauPGls\r\n" +
		"20QRcnloSWco5YwpCsbZVxrf/bLb9H5As7GcNmP9gG6j2ISf5va4ClOE4SpXmJZ0\r\n" +
		"+H3MTOys3Jk7UTBobl1FfPK16jM1oFObw/dlPZA59C6GsV5h2jmjXxPQGwiCctfO\r\n" +
		"t512cA3lNc9KCeyPXXazGYFo7DC/nAsZVpm1H/PreTyJJTFxr1PXGFRy7ds9PpTa\r\n" +
		"jQNa8Wnrslo6IZDc4Ts71p288mKdIO2BqJFRxZxgDikDkTPPdECnasYM1Tjye0By\r\n" +
		"cAMCRFH5NoqePDCrl8yAOLxmsmnkwvLQJukiGWzUIPg2USNZDUo3X4l00bjVziUM\r\n" +
		"Izch73kp5rYu+onMVI5605PqS5n7wC1quHuASdFSfWPOw/Jkaa3mkneuwjvv9BTh\r\n" +
		"aA4fiIiVB2FJfEWh5veUHOdZoFV7xKlz3rHkmWxFmmwMsIfQEmghqYErQH3a33Us\r\n" +
		"H3rYjqBB+aobrObrc8TSc0sdRXCCfl6bzRmkXoD8oLvWbif/PV3hzIhzM8lqoejC\r\n" +
		"4UixXD+9iwMpM7bJbATVHKJzurwFmAh/fZZKoRyG2kPLTOg0HOxeoEJM+3Vs+bX2\r\n" +
		"+3QhKoaqmhqYuIp+m5ooe14Ses0j40MjTa/bBhp3RkMcZp9dWYMy7OMb8X+dAgMB\r\n" +
		"AAGjgcQwgcEwEgYDVR0TAQH/BAgwBgEB/wIBAjAOBgNVHQ8BAf8EBAMCAQYwHQYD\r\n" +
		"VR0OBBYEFKOi27MgfMAV/IbThbhXluuyhNWfMHwGA1UdHgR1MHOgcTAKhwgKAAAA\r\n" +
		"/wAAADAKhwisEAAA//AAADAKhwjAqAAA//8AADAKhwip/gAA//8AADAihyD8AAAA\r\n" +
		"AAAAAAAAAAAAAAAA/gAAAAAAAAAAAAAAAAAAADAHggVsb2NhbDALgglob21lLmFy\r\n" +
		"cGEwBYIDbGFuMA0GCSqGSIb3DQEBCwUAA4ICAQARgY4iE6M4O0RsFpNP86Rw+I/J\r\n" +
		"pdqSH7/PJQg4vwVG2KqjocR7NEOKTAJqhvbRhCOuXKTaWWzhRzQ0j6hKuIf5UdPt\r\n" +
		"Z5lIcn2PmeX/zt3mLeMuaRzELrIp6MY3j+r3MpAfMOx9J3DkkChna4pQsetQcLga\r\n" +
		"XGH1+rCImO1ROXYSlbPH17weQjrJTHBNzmAEL4CUervh3kcGQgYFuBaJnxd8MLCj\r\n" +
		"w1EHJX658+QNrgNjNuiztO7IgIlxPBMsG2YsM/q55jzXG00GPfs27SMB5swYTPQ7\r\n" +
		"UIWVTzn8FuDzCGVsVVycZQXbc10O3EvSlgBqCzy7mnF6EZ05H9ZDb6GlG7w4v9wN\r\n" +
		"GQjTmKSPOKYjNyc5Lf+9iHHKHd1Cy/TToaUKp5D87H80EgLat+HVxJGDwny2h0xy\r\n" +
		"b6lKjNUV8nBP8eMOzVBbfD3TGq7l+GnZeoDsi32HbyoV6++My/KltD1XtXQOVwhN\r\n" +
		"WrN5D9Xf9PiwgVLAg1N6NqRkuhfyCQY6czd5dQsMU+F5QrpkPLq4N3FInV4BNSFN\r\n" +
		"ZjySglk7KMzd/u+z1V//phdDJHT7W6Nw0GBsdVeewRCaPsdv9E9ZfL2we5DA8vXX\r\n" +
		"Xz2SgTZD/pzQCV7YCDJLKTgX6JJjbVWtPEvHG9eW+qVNJiwKzooacxGAm8PFHoAv\r\n" +
		"pYYhQj3VrnXAvQoxBQ==\r\n" +
		"-----END CERTIFICATE-----\r\n";

	/// <summary>
	/// Falls back to "en" in Main when the picked code has no entry in T, so Tr never looks up a
	/// missing language.
	/// </summary>
	private static string lang = "en";
	/// <summary>
	/// Null disables logging. It is set from a /log: argument and is forwarded, quoted, to an
	/// elevated child process so both processes write to the same file.
	/// </summary>
	private static string logPath = null;
	/// <summary>
	/// Suppresses message boxes. Both /silent and /check set it, and because it is only ever OR-ed,
	/// the in-process recursive Main call keeps the outer run's value.
	/// </summary>
	private static bool silent = false;

	/// <summary>
	/// Texts are keyed by language, then by result key. Every language must carry the same keys,
	/// because Tr indexes both levels directly and would throw on a missing one. {b} stands for the
	/// brand and {0} for a detail text.
	/// </summary>
	private static readonly Dictionary<string, Dictionary<string,string>> T =
		new Dictionary<string, Dictionary<string, string>>
	{
		{ "en", new Dictionary<string,string>
			{
				{ "title",        "{b} certificate" },
				{ "done_machine", "The {b} certificate is installed for all users of this computer.\n\n{b} devices now open over HTTPS without a warning. Go back to the browser: the page continues by itself. If it still warns, close the browser completely and open it again." },
				{ "done_user",    "The {b} certificate is installed for your Windows account.\n\n{b} devices now open over HTTPS without a warning. Go back to the browser: the page continues by itself. If it still warns, close the browser completely and open it again." },
				{ "already",      "The {b} certificate is already installed on this computer. Nothing to do." },
				{ "cancelled",    "The {b} certificate was not installed." },
				{ "failed",       "The {b} certificate could not be installed:\n{0}" },
				{ "removed",      "The {b} certificate was removed from this computer." },
				{ "absent",       "The {b} certificate is not installed on this computer." },
				{ "damaged",      "This file is damaged: its certificate does not match the {b} fingerprint. Download it again from the device." }
			}
		},
		{ "fa", new Dictionary<string,string>
			{
				{ "title",        "گواهیِ {b}" },
				{ "done_machine", "گواهیِ {b} برای همهٔ کاربرانِ این کامپیوتر نصب شد.\n\nاز این به بعد دستگاه\u200cهای {b} با HTTPS و بدونِ هشدار باز می\u200cشوند. به مرورگر برگردید؛ صفحه خودش ادامه می\u200cدهد. اگر هنوز هشدار داد، مرورگر را کامل ببندید و دوباره باز کنید." },
				{ "done_user",    "گواهیِ {b} برای حسابِ ویندوزِ شما نصب شد.\n\nاز این به بعد دستگاه\u200cهای {b} با HTTPS و بدونِ هشدار باز می\u200cشوند. به مرورگر برگردید؛ صفحه خودش ادامه می\u200cدهد. اگر هنوز هشدار داد، مرورگر را کامل ببندید و دوباره باز کنید." },
				{ "already",      "گواهیِ {b} از قبل روی این کامپیوتر نصب است. کاری لازم نیست." },
				{ "cancelled",    "گواهیِ {b} نصب نشد." },
				{ "failed",       "گواهیِ {b} نصب نشد:\n{0}" },
				{ "removed",      "گواهیِ {b} از این کامپیوتر حذف شد." },
				{ "absent",       "گواهیِ {b} روی این کامپیوتر نصب نیست." },
				{ "damaged",      "این فایل خراب است: گواهیِ داخلِ آن با اثرِ انگشتِ {b} نمی\u200cخواند. آن را دوباره از دستگاه دریافت کنید." }
			}
		},
		{ "ar", new Dictionary<string,string>
			{
				{ "title",        "شهادة {b}" },
				{ "done_machine", "تم تثبيت شهادة {b} لكل مستخدمي هذا الحاسوب.\n\nتُفتح أجهزة {b} الآن عبر HTTPS دون تحذير. عد إلى المتصفح: تتابع الصفحة بنفسها. إذا بقي التحذير، فأغلق المتصفح تمامًا وافتحه من جديد." },
				{ "done_user",    "تم تثبيت شهادة {b} لحسابك في ويندوز.\n\nتُفتح أجهزة {b} الآن عبر HTTPS دون تحذير. عد إلى المتصفح: تتابع الصفحة بنفسها. إذا بقي التحذير، فأغلق المتصفح تمامًا وافتحه من جديد." },
				{ "already",      "شهادة {b} مثبتة مسبقًا على هذا الحاسوب. لا حاجة لأي إجراء." },
				{ "cancelled",    "لم تُثبَّت شهادة {b}." },
				{ "failed",       "تعذّر تثبيت شهادة {b}:\n{0}" },
				{ "removed",      "أُزيلت شهادة {b} من هذا الحاسوب." },
				{ "absent",       "شهادة {b} غير مثبتة على هذا الحاسوب." },
				{ "damaged",      "هذا الملف تالف: الشهادة التي فيه لا تطابق بصمة {b}. نزّله من الجهاز مرة أخرى." }
			}
		},
		{ "zh", new Dictionary<string,string>
			{
				{ "title",        "{b} 证书" },
				{ "done_machine", "已为本机所有用户安装 {b} 证书。\n\n现在 {b} 设备可通过 HTTPS 无警告打开。请返回浏览器，页面会自动继续。如果仍有警告，请完全关闭浏览器后重新打开。" },
				{ "done_user",    "已为您的 Windows 帐户安装 {b} 证书。\n\n现在 {b} 设备可通过 HTTPS 无警告打开。请返回浏览器，页面会自动继续。如果仍有警告，请完全关闭浏览器后重新打开。" },
				{ "already",      "本机已安装 {b} 证书，无需操作。" },
				{ "cancelled",    "未安装 {b} 证书。" },
				{ "failed",       "无法安装 {b} 证书：\n{0}" },
				{ "removed",      "已从本机删除 {b} 证书。" },
				{ "absent",       "本机未安装 {b} 证书。" },
				{ "damaged",      "此文件已损坏：其中的证书与 {b} 指纹不符。请从设备重新下载。" }
			}
		}
	};

	private static string Tr(string key, string arg)
	{
		string s = T[lang][key].Replace("{b}", BRAND);
		// With a null arg, a text containing {0} keeps the literal placeholder, so "failed" should
		// always be given a detail.
		return arg == null ? s : s.Replace("{0}", arg);
	}

	private static void Log(string line)
	{
		if (logPath == null) return;
		// The "s" format gives a sortable local timestamp. Write errors are swallowed, so logging
		// can never change the exit code.
		try { File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + line + Environment.NewLine, Encoding.UTF8); }
		catch (Exception) { }
	}

	private static int Say(string key, string arg, MessageBoxIcon icon, int code)
	{
		// Logs the result and returns code unchanged, so callers can report and exit in one step
		// with return Say(...).
		Log("result=" + key + " code=" + code + (arg == null ? "" : " detail=" + arg));
		if (!silent)
		{
			// arabic and farsi read from the right, say so or the lines
			// arrive reversed
			bool rtl = (lang == "fa" || lang == "ar");
			string msg = Tr(key, arg);
			// Passing 0 as the options keeps the default left-to-right layout for the other
			// languages.
			MessageBox.Show(msg, Tr("title", null), MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1,
				rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
		}
		return code;
	}

	private static X509Certificate2 LoadRoot()
	{
		// The pattern removes both armor lines and every whitespace character, leaving pure
		// base64. A malformed string makes FromBase64String throw, and Main reports that as
		// damaged.
		string b64 = Regex.Replace(PEM, "-----(BEGIN|END) CERTIFICATE-----|\\s", "");
		return new X509Certificate2(Convert.FromBase64String(b64));
	}

	/// <summary>
	/// Hashes the DER bytes and writes each byte as two uppercase hex digits joined by colons, e.g.
	/// the bytes 0x0A, 0xFF give "0A:FF".
	/// </summary>
	private static string Sha256Hex(byte[] der)
	{
		using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
		{
			byte[] h = sha.ComputeHash(der);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < h.Length; i++)
			{
				if (i > 0) sb.Append(':');
				sb.Append(h[i].ToString("X2"));
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Opens the store without creating it. A missing or unreadable store counts as "not present"
	/// instead of throwing. The false argument makes Find also match certificates that would not
	/// validate.
	/// </summary>
	private static bool InStore(StoreName name, StoreLocation where, string thumb)
	{
		X509Store store = new X509Store(name, where);
		try
		{
			store.Open(OpenFlags.OpenExistingOnly);
			return store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0;
		}
		catch (Exception) { return false; }
		finally { store.Close(); }
	}

	/// <summary>
	/// Removes every copy carrying the thumbprint. Failures are only logged, so a cleanup call
	/// never aborts its caller; callers that care recheck with InStore afterwards.
	/// </summary>
	private static void RemoveFrom(StoreName name, StoreLocation where, string thumb)
	{
		X509Store store = new X509Store(name, where);
		try
		{
			store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
			foreach (X509Certificate2 c in store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false))
			{
				store.Remove(c);
				Log("removed from " + where + "\\" + name);
			}
		}
		catch (Exception e) { Log("could not clean " + where + "\\" + name + ": " + e.Message); }
		finally { store.Close(); }
	}

	/// <summary>
	/// Always targets the Root store. Unlike InStore and RemoveFrom, it lets exceptions escape, so
	/// Main can tell a refused or failed add apart from a successful one.
	/// </summary>
	private static void AddTo(StoreLocation where, X509Certificate2 cert)
	{
		X509Store store = new X509Store(StoreName.Root, where);
		store.Open(OpenFlags.ReadWrite);
		try { store.Add(cert); }
		finally { store.Close(); }
	}

	private static bool IsAdmin()
	{
		// Under UAC an unelevated token reports false here even for an administrator account. Any
		// error also counts as not admin.
		try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
		catch (Exception) { return false; }
	}

	/// <summary>
	/// Starts this executable again with the runas verb, which requires UseShellExecute. It passes
	/// on the language and log path, blocks until the child exits, and returns the child's exit
	/// code.
	/// </summary>
	private static int RunElevated(string args)
	{
		ProcessStartInfo psi = new ProcessStartInfo(
			Assembly.GetExecutingAssembly().Location,
			args + " /lang:" + lang + (logPath == null ? "" : " \"/log:" + logPath + "\"")
		);
		psi.Verb = "runas";
		psi.UseShellExecute = true;
		try
		{
			Process p = Process.Start(psi);
			p.WaitForExit();
			return p.ExitCode;
		}
		catch (System.ComponentModel.Win32Exception e)
		{
			Log("elevation: " + e.NativeErrorCode + " " + e.Message);
			// Native error 1223 is ERROR_CANCELLED, raised when the elevation prompt is declined.
			// It is passed through so callers can report "cancelled"; any other launch failure
			// becomes -1.
			return e.NativeErrorCode == 1223 ? 1223 : -1;
		}
	}

	/// <summary>
	/// Precedence: an explicit /lang: argument, then a -fa, -en, -ar or -zh suffix in the
	/// executable name, then the UI culture. For example, /lang:AR yields "ar". The result may be
	/// any code, and Main maps unknown ones to English.
	/// </summary>
	private static string PickLang(string[] args)
	{
		foreach (string a in args)
			if (a.StartsWith("/lang:", StringComparison.OrdinalIgnoreCase))
				return a.Substring(6).ToLowerInvariant();

		// from the file name: EVLADOR-Certificate-Setup-fa.exe
		Match m = Regex.Match(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location), "-(fa|en|ar|zh)\\b", RegexOptions.IgnoreCase);
		if (m.Success) return m.Groups[1].Value.ToLowerInvariant();

		string c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
		return c;
	}

	[STAThread]
	private static int Main(string[] args)
	{
		List<string> flags = new List<string>();
		// Lower-cased copies for exact flag matching. The original args are still used for /log:
		// and /selftest:, whose values are file paths.
		foreach (string a in args) flags.Add(a.ToLowerInvariant());

		foreach (string a in args)
			if (a.StartsWith("/log:", StringComparison.OrdinalIgnoreCase))
				logPath = a.Substring(5);

		lang = PickLang(args);
		if (!T.ContainsKey(lang)) lang = "en";

		silent = silent || flags.Contains("/silent") || flags.Contains("/check");

		try { Application.EnableVisualStyles(); } catch (Exception) { }

		// ---- read and verify the certificate
		X509Certificate2 cert;
		try { cert = LoadRoot(); }
		catch (Exception e) { return Say("damaged", e.Message, MessageBoxIcon.Error, 1); }

		// Every mode, including /check and /uninstall, is refused with exit code 1 when the
		// embedded bytes do not hash to the expected fingerprint.
		if (Sha256Hex(cert.RawData) != SHA256_FP)
			return Say("damaged", null, MessageBoxIcon.Error, 1);

		// /selftest:<file> writes the certificate details and all texts to that file
		foreach (string a in args)
		if (a.StartsWith("/selftest:", StringComparison.OrdinalIgnoreCase))
		{
			// Reached only after the fingerprint check, so fp_ok=1 is written only when that check
			// passed. The output path is whatever follows the 10-character prefix, and newlines
			// are escaped to keep one entry per line.
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("brand=EVLADOR");
			sb.AppendLine("subject=" + cert.Subject);
			sb.AppendLine("sha256=" + Sha256Hex(cert.RawData));
			sb.AppendLine("fp_ok=1");
			foreach (string l in T.Keys)
				foreach (KeyValuePair<string, string> kv in T[l])
					sb.AppendLine(l + "." + kv.Key + "=" + kv.Value.Replace("{b}", BRAND).Replace("\n", "\\n"));
			File.WriteAllText(a.Substring(10), sb.ToString(), Encoding.UTF8);
			return 0;
		}

		string thumb = cert.Thumbprint;
		// The machine and user Root stores are each checked once here. Later branches rely on
		// these snapshots and call InStore again only after changing a store.
		bool inMachine = InStore(StoreName.Root, StoreLocation.LocalMachine, thumb);
		bool inUser = InStore(StoreName.Root, StoreLocation.CurrentUser, thumb);

		// From here, /check exits with 0 when the certificate is in either Root store and 3 when
		// it is in neither, without showing a box because /check sets silent.
		Log("start lang=" + lang + " admin=" + IsAdmin() + " machine=" + inMachine + " user=" + inUser
			+ " args=" + string.Join(" ", args));

		// ---- check only: report whether the certificate is installed
		if (flags.Contains("/check"))
			return Say(inMachine || inUser ? "already" : "absent", null,
				MessageBoxIcon.Information,
				inMachine || inUser ? 0 : 3);

		// ---- elevated part of the removal: the stores of the computer
		if (flags.Contains("/machine-remove"))
		{
			// The child side of uninstall cleans both the Root and the CertificateAuthority store
			// of the computer. It shows no message itself, and its exit code is 0 only if Root no
			// longer holds the thumbprint.
			RemoveFrom(StoreName.Root, StoreLocation.LocalMachine, thumb);
			RemoveFrom(StoreName.CertificateAuthority, StoreLocation.LocalMachine, thumb);
			return InStore(StoreName.Root, StoreLocation.LocalMachine,
				thumb) ? 1 : 0;
		}

		// ---- removal
		if (flags.Contains("/uninstall"))
		{
			// Exit code 3 means nothing was installed, the same code /check uses.
			if (!inMachine && !inUser)
				return Say("absent", null, MessageBoxIcon.Information, 3);

			if (inMachine)
			{
				// An administrator runs the machine part in the same process; otherwise a runas
				// child does it. Result 0 means success, 1223 means the prompt was declined, and
				// anything else (1 or -1) is reported as a failure with that code.
				int code = IsAdmin() ? Main(new[] { "/machine-remove", "/lang:" + lang }) : RunElevated("/machine-remove");
				switch (code)
				{
					case 0:    break;
					case 1223: return Say("cancelled", null, MessageBoxIcon.Warning, 2);
					default:   return Say("failed", code == 1223 ? null : "code " + code, MessageBoxIcon.Warning, code == 1223 ? 2 : 1);
				}
			}
			// Runs only after the machine part succeeded or was not needed. The user's
			// CertificateAuthority store is cleaned even when its Root store held no copy.
			if (inUser) RemoveFrom(StoreName.Root, StoreLocation.CurrentUser, thumb);
			RemoveFrom(StoreName.CertificateAuthority, StoreLocation.CurrentUser, thumb);

			// Both Root stores are checked again, because RemoveFrom only logs its errors; a copy
			// left behind is reported as cancelled with code 2.
			bool still = InStore(StoreName.Root, StoreLocation.LocalMachine, thumb) ||
			             InStore(StoreName.Root, StoreLocation.CurrentUser,  thumb);
			return still ? Say("cancelled", null, MessageBoxIcon.Warning, 2)
			             : Say("removed",   null, MessageBoxIcon.Information, 0);
		}

		// ---- elevated part of the install: the root store of the computer
		if (flags.Contains("/machine"))
		{
			try
			{
				// The child side of install. After adding the certificate to the machine Root
				// store, it deletes any copy from the machine CertificateAuthority store. It
				// returns 0 only when Root verifiably holds the certificate, and any exception
				// becomes 1.
				AddTo(StoreLocation.LocalMachine, cert);
				RemoveFrom(StoreName.CertificateAuthority, StoreLocation.LocalMachine, thumb);
				Log("installed in LocalMachine\\Root");
				return InStore(StoreName.Root, StoreLocation.LocalMachine, thumb) ? 0 : 1;
			}
			catch (Exception e) { Log("machine install failed: " + e.Message); return 1; }
		}

		// ---- nothing to do
		if (inMachine || inUser)
		{
			// Installed in either scope already: exits with 0 after clearing any stray copy from
			// the user's CertificateAuthority store.
			RemoveFrom(StoreName.CertificateAuthority, StoreLocation.CurrentUser, thumb);
			return Say("already", null, MessageBoxIcon.Information, 0);
		}

		// ---- every user of this computer
		if (!flags.Contains("/user"))
		{
			// Without /user, a machine-wide install is tried first. In silent mode a
			// non-administrator gets 1 at once instead of an elevation prompt and then fails
			// outright. Interactively, a declined or failed elevation falls through to the
			// per-user install below.
			int elevated = IsAdmin() ? Main(new[] { "/machine", "/lang:" + lang }) : (silent ? 1 : RunElevated("/machine"));
			if (elevated == 0)
			{
				RemoveFrom(StoreName.CertificateAuthority, StoreLocation.CurrentUser, thumb);
				return Say("done_machine", null, MessageBoxIcon.Information, 0);
			}
			if (silent)
				return Say("failed", "administrator rights are needed for /silent", MessageBoxIcon.Error, 1);
			Log("machine-wide not possible (" + elevated + ") - for this user");
		}

		// ---- this one account
		try { AddTo(StoreLocation.CurrentUser, cert); }
		catch (System.Security.Cryptography.CryptographicException e)
		{
			// A CryptographicException is treated as a possible refusal, not as a hard error. If
			// the certificate is present anyway, installation continues; otherwise it exits with
			// code 2 as cancelled.
			Log("user install: " + e.Message);
			if (!InStore(StoreName.Root, StoreLocation.CurrentUser, thumb))
				return Say("cancelled", null, MessageBoxIcon.Warning, 2);
		}
		catch (Exception e)
		{
			// Any other exception is a real failure: exit code 1 with its message.
			return Say("failed", e.Message, MessageBoxIcon.Error, 1);
		}

		// Checked again even after an add that did not throw, because only presence in the store
		// counts as installed.
		if (!InStore(StoreName.Root, StoreLocation.CurrentUser, thumb))
			return Say("cancelled", null, MessageBoxIcon.Warning, 2);

		RemoveFrom(StoreName.CertificateAuthority, StoreLocation.CurrentUser, thumb);
		return Say("done_user", null, MessageBoxIcon.Information, 0);
	}
}
