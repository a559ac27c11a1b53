/*
 * Runs the setup program as a child mono process with different flags and checks its exit code and
 * the log it writes, and in some tests the files or certificate stores it leaves behind. Each test
 * instance makes its own temporary home folder. Every run gets that folder through HOME and writes
 * its log inside it, and Dispose uninstalls silently before deleting the folder. Tests launch the
 * program only through Run and Start, and Start keeps the child's standard error in a field for
 * the test to read afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

/**
* Starts the built EVLADOR-Certificate-Setup.exe the way users do, each time
* with a fresh HOME (Mono's CurrentUser store) and no display, so a dialog
* would end the child with an error instead of waiting.
**/
public class CertSetupTests : IDisposable
{
	private const string SHA256_FP = "C5:3D:BD:11:B2:EC:35:93:16:83:84:96:8E:98:2E:4E:F5:65:23:3A:A7:9A:E8:5F:7C:DF:03:EA:80:6E:86:FA";

	// the test assembly's Location is a shadow copy, its base folder is not
	private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EVLADOR-Certificate-Setup.exe");

	/// <summary>
	/// A new GUID per test instance keeps tests from sharing a home, a per-user store or a log.
	/// </summary>
	private readonly string home = Path.Combine(Path.GetTempPath(), "evlador-" + Guid.NewGuid().ToString("N"));
	/// <summary>
	/// Every Start call overwrites this, so it holds only the last run's standard error.
	/// </summary>
	private string errors;

	public CertSetupTests()
	{
		Directory.CreateDirectory(home);
	}

	// the machine store is the real one: leave nothing behind
	public void Dispose()
	{
		// The exit code is ignored because many tests install nothing, and uninstalling when
		// nothing is there returns 3.
		Run("/uninstall", "/silent");
		Directory.Delete(home, true);
	}

	private string LogFile
	{
		get { return Path.Combine(home, "setup.log"); }
	}

	private string Log()
	{
		return File.ReadAllText(LogFile);
	}

	private int Run(params string[] args)
	{
		return Start("mono", "\"" + Exe + "\"", args);
	}

	private int Start(string file, string program, params string[] args)
	{
		ProcessStartInfo psi = new ProcessStartInfo(file,
			program + " " + string.Join(" ", args) + " \"/log:" + LogFile + "\"");
		psi.UseShellExecute = false;
		psi.RedirectStandardError = true;
		psi.EnvironmentVariables["HOME"] = home;
		psi.EnvironmentVariables.Remove("DISPLAY");
		using (Process p = Process.Start(psi))
		{
			// Standard error is read to its end before waiting, since waiting first could block if
			// the child fills the pipe.
			errors = p.StandardError.ReadToEnd();
			p.WaitForExit();
			return p.ExitCode;
		}
	}

	[Fact]
	public void SelfTestWritesCertificateAndAllTexts()
	{
		string file = Path.Combine(home, "selftest.txt");
		Assert.Equal(0, Run("/selftest:" + file));

		string text = File.ReadAllText(file);
		Assert.Matches(new Regex("^subject=.*CN=KDT Local Root CA", RegexOptions.Multiline), text);
		Assert.Contains("sha256=" + SHA256_FP, text);
		Assert.Contains("fp_ok=1", text);
		Assert.DoesNotContain("{b}", text);
		foreach (string l in new[] { "en", "fa", "ar", "zh" })
			foreach (string key in new[] { "title", "done_machine", "done_user", "already", "cancelled", "failed", "removed", "absent", "damaged" })
				Assert.Matches(new Regex("^" + l + "\\." + key + "=.*EVLADOR", RegexOptions.Multiline), text);
	}

	[Fact]
	public void InstallsForAllUsers()
	{
		Assert.Equal(0, Run("/silent"));
		Assert.Contains("result=done_machine", Log());
		Assert.Equal(0, Run("/check"));
	}

	[Fact]
	public void InstallsForThisAccountOnly()
	{
		Assert.Equal(0, Run("/user", "/silent"));
		Assert.Contains("result=done_user", Log());

		// Per the HOME store noted above, exactly one file here means the certificate was written
		// once for this account.
		string[] files = Directory.GetFiles(Path.Combine(home, ".config/.mono/certs/Trust"));
		Assert.Single(files);
		X509Certificate2 cert = new X509Certificate2(files[0]);
		X509Store machine = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
		machine.Open(OpenFlags.ReadOnly);
		// The thumbprint search with validOnly false checks that /user put nothing into the
		// machine Root store.
		try { Assert.Empty(machine.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false)); }
		finally { machine.Close(); }
	}

	[Fact]
	public void SecondInstallFindsItAlreadyThere()
	{
		Assert.Equal(0, Run("/user", "/silent"));
		Assert.Equal(0, Run("/user", "/silent"));
		// Both runs append to the same log, so this looks for the text anywhere in it.
		Assert.Contains("result=already", Log());
	}

	[Fact]
	public void CheckWithNothingInstalledSaysThreeAndShowsNothing()
	{
		Assert.Equal(3, Run("/check"));
		// Empty standard error means nothing tried to open a dialog without a display.
		Assert.Equal("", errors);
	}

	[Fact]
	public void UninstallRemovesIt()
	{
		Assert.Equal(0, Run("/silent"));
		Assert.Equal(0, Run("/uninstall", "/silent"));
		Assert.Contains("result=removed", Log());
		Assert.Equal(3, Run("/check"));

		// A second uninstall with nothing left returns 3, as /check does.
		Assert.Equal(3, Run("/uninstall", "/silent"));
		Assert.Contains("result=absent", Log());
	}

	[Fact]
	public void LanguageComesFromFlagThenFileName()
	{
		string zh = Path.Combine(home, "EVLADOR-Certificate-Setup-zh.exe");
		File.Copy(Exe, zh);

		Run("/check", "/lang:fa");
		Start("mono", "\"" + zh + "\"", "/check");
		Run("/check", "/lang:xx");

		// The three start lines come in run order: the explicit fa flag, then the zh suffix of the
		// copied file name, then the unknown xx falling back to en.
		MatchCollection starts = Regex.Matches(Log(), " start (lang=\\w+)");
		Assert.Equal(3, starts.Count);
		Assert.Equal("lang=fa", starts[0].Groups[1].Value);
		Assert.Equal("lang=zh", starts[1].Groups[1].Value);
		Assert.Equal("lang=en", starts[2].Groups[1].Value);
	}

	[Fact]
	public void SilentInstallNeedsAdministrator()
	{
		// Unless the tests run as root, this returns early and passes, since runuser to nobody
		// needs root.
		if (Environment.UserName != "root") return;

		// nobody reads the program and writes its log in this folder
		string exe = Path.Combine(home, "EVLADOR-Certificate-Setup.exe");
		File.Copy(Exe, exe);
		// Opening the folder to all users lets nobody read the copy and write the log.
		Process.Start("chmod", "777 \"" + home + "\"").WaitForExit();

		Assert.Equal(1, Start("runuser", "-u nobody -- mono \"" + exe + "\"", "/silent"));
		Assert.Contains("administrator rights are needed for /silent", Log());
	}
}
