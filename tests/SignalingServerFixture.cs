/*
 * Starts the Python signaling server for one test class and learns from its first output line
 * where it listens. Port 0 lets the server pick a port. The fixture exposes the resulting address,
 * the PEM text of the certificate file and the events file, which also serves as the media file.
 * Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace BackEnd.Tests
{
	/// <summary>Runs stubs/bws-signaling-server on a free port of this machine for one test class.</summary>
	public sealed class SignalingServerFixture : IDisposable
	{
		private readonly Process process;

		public SignalingServerFixture() : this(0)
		{
		}

		/// <summary>A server that pauses <paramref name="interval"/> seconds between event lines.</summary>
		internal SignalingServerFixture(int interval)
		{
			string root = AppContext.BaseDirectory;
			// Walks up from the test binaries' folder until BackEnd.sln is found; if it is never
			// found, GetDirectoryName eventually gives null and Path.Combine throws.
			while (!File.Exists(Path.Combine(root, "BackEnd.sln")))
			{
				root = Path.GetDirectoryName(root);
			}
			string folder = Path.Combine(root, "stubs", "bws-signaling-server");
			EventsFile = Path.Combine(folder, "events.jsonl");
			process = Process.Start(new ProcessStartInfo("python3")
			{
				ArgumentList = { Path.Combine(folder, "bws-signaling-server.py"), "--port", "0", "--user", "bridge", "--password", "secret", "--events", EventsFile, "--media", EventsFile, "--interval", interval.ToString() },
				RedirectStandardOutput = true,
			});
			// Blocks until the first line arrives; without a match both groups are empty, so
			// Address is empty and reading the certificate from an empty path throws.
			Match listening = Regex.Match(process.StandardOutput.ReadLine() ?? "", @"listening on (\S+), certificate (\S+)");
			Address = listening.Groups[1].Value;
			CertificatePem = File.ReadAllText(listening.Groups[2].Value);
		}

		public string Address { get; }
		public string CertificatePem { get; }
		public string EventsFile { get; }

		public void Dispose() => process.Kill();
	}
}
