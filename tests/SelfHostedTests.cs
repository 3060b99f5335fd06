/*
 * Drives the SelfHosted live streamer and RtspServer against the Python signaling server that
 * SignalingServerFixture runs, which serves one file both as event lines and as media. Most tests
 * build a new streamer through Pinned, which trusts only the fixture's certificate and signs in as
 * bridge. The tests cover the event stream and its connected callback, how probe failures map to
 * exception types, MKV and frame delivery, stream activation, and the RTSP server's start and
 * stop. Sharing the connector collection keeps these tests from running in parallel with the
 * plug-in tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.BodyWornLive;
using Telvonex.BodyWornLive.Rtsp;
using Xunit;

namespace BackEnd.Tests
{
	[Collection("connector")]
	public class SelfHostedTests : IClassFixture<SignalingServerFixture>
	{
		/// <summary>
		/// BWC-0001 is the serial the events file reports, so activation for this camera is
		/// expected to succeed.
		/// </summary>
		private static readonly BodyWornCamera Camera = new BodyWornCamera("sys-1", "BWC-0001", "w-17", "Officer Lee");
		private readonly SignalingServerFixture server;

		public SelfHostedTests(SignalingServerFixture server) => this.server = server;

		/// <summary>
		/// The default password matches the one the fixture starts the server with; any other value
		/// makes sign-in fail.
		/// </summary>
		private ILiveStreamer Pinned(string password = "secret") =>
			SelfHosted.Create(server.Address, TlsOptions.InsecurePinnedServerCertificate(server.CertificatePem), Authentication.WithUsernamePassword("bridge", password));

		[Fact]
		public async Task EventsArriveAfterTheConnectedCallback()
		{
			bool connected = false;
			var events = new List<LiveEvent>();
			using var stop = new CancellationTokenSource();
			// OnEventsConnected must run before the first event is yielded; each event checks the
			// flag, so an event that arrives first fails the test.
			await foreach (LiveEvent e in Pinned().GetEventsWithOptionsAsync(new EventsOptions { OnEventsConnected = () => connected = true }, stop.Token))
			{
				Assert.True(connected);
				events.Add(e);
				if (events.Count == 3)
				{
					// The connection stays open; the caller ends it by cancelling, as the plug-in does.
					stop.Cancel();
					break;
				}
			}

			// The first three lines, in order: a stream available, a stream active for BWC-0001 in
			// session s-42, then a position at latitude 46.52.
			Assert.IsType<StreamAvailableEvent>(events[0]);
			var stream = Assert.IsType<StreamActiveEvent>(events[1]);
			Assert.Equal(("BWC-0001", "s-42"), (stream.Device.Serial, stream.SessionId));
			Assert.Equal(46.52, Assert.IsType<PositionEvent>(events[2]).Latitude);

			// A consumer that stops early without cancelling is not kept waiting for the connector,
			// which stays connected.
			Task early = Task.Run(async () =>
			{
				await foreach (LiveEvent e in Pinned().GetEventsAsync())
				{
					break;
				}
			});
			// WhenAny returns the early task only if it finishes within ten seconds; if it hangs,
			// the delay wins and the assertion fails.
			Assert.Same(early, await Task.WhenAny(early, Task.Delay(TimeSpan.FromSeconds(10))));
		}

		[Fact]
		public async Task ProbeMapsEachConnectionErrorToItsException()
		{
			// With the pinned certificate and the right password, the probe completes without
			// throwing.
			await Pinned().ProbeConnectionAsync(null);

			var system = SelfHosted.Create(server.Address, TlsOptions.SystemCertificates(), Authentication.WithUsernamePassword("bridge", "secret"));
			// With the system trust store instead of the pin, the probe is expected to throw and
			// to carry the presented certificate, which is compared after trimming whitespace.
			var untrusted = await Assert.ThrowsAsync<UntrustedCertificateException>(() => system.ProbeConnectionAsync(null));
			Assert.Equal(server.CertificatePem.Trim(), untrusted.CertificatesPem.Single().Trim());

			await Assert.ThrowsAsync<AuthenticationException>(() => Pinned("wrong").ProbeConnectionAsync(null));

			// Nothing is expected to listen on port 1 of the loopback address, and the probe
			// reports that as AddressException.
			var nobody = SelfHosted.Create("https://127.0.0.1:1", TlsOptions.SystemCertificates(), Authentication.WithUsernamePassword("bridge", "secret"));
			await Assert.ThrowsAsync<AddressException>(() => nobody.ProbeConnectionAsync(null));
		}

		[Fact]
		public async Task MkvAndFramesCarryTheMedia()
		{
			// The fixture passes events.jsonl as the media file too, so the expected bytes are
			// that file's contents.
			byte[] media = File.ReadAllBytes(server.EventsFile);

			var mkv = new MemoryStream();
			// Chunks are joined in the order they arrive and must equal the file byte for byte.
			await foreach (Stream stream in Pinned().GetMkvStreamAsync(Camera, "s-42", VideoOptions.Original, AudioOptions.None))
			{
				await stream.CopyToAsync(mkv);
			}
			Assert.Equal(media, mkv.ToArray());

			IFrames frames = await Pinned().GetFramesAsync(Camera, "s-42", VideoOptions.Original, AudioOptions.None);
			Assert.Equal((MediaKey.Video, "h264"), (frames.Sources.Single().Key, frames.Sources.Single().Encoding));
			// The connector has written the frames and exited before they are read.
			await Task.Delay(TimeSpan.FromSeconds(2));
			var data = new List<byte>();
			await foreach (Frame frame in frames.Frames)
			{
				data.AddRange(frame.Data);
			}
			Assert.Equal(media, data.ToArray());
		}

		[Fact]
		public async Task ActivateSucceedsForAKnownDeviceOnly()
		{
			await Pinned().ActivateStreamingAsync(Camera);
			// A serial that is not in the events file makes activation throw
			// LiveStreamingException.
			await Assert.ThrowsAsync<LiveStreamingException>(() => Pinned().ActivateStreamingAsync(new BodyWornCamera("nowhere-0", "NOT-IN-EVENTS-FILE", "", "")));
		}

		[Fact]
		public void RtspServerStartsWithThePinnedCertificateAndStopsOnDispose()
		{
			var output = new List<string>();
			bool unexpectedExit = false;
			// The first output line sets this; the server gets ten seconds to start before the
			// test fails.
			using (var started = new System.Threading.ManualResetEventSlim())
			{
				RtspServer rtsp = RtspServer.Start(server.Address, TlsOptions.InsecurePinnedServerCertificate(server.CertificatePem),
					Authentication.WithUsernamePassword("bridge", "secret"), () => unexpectedExit = true,
					line => { lock (output) { output.Add(line); } started.Set(); });
				Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
				rtsp.Dispose();
			}

			// The first line names the address and user and a CA file with the bws-live-rtsp-ca-
			// prefix, and ends with "name not checked", as fits the pinned TLS options used here.
			Assert.Contains("started for " + server.Address + " as bridge", output[0]);
			Assert.Contains("bws-live-rtsp-ca-", output[0]);
			Assert.EndsWith("name not checked", output[0]);
			// Dispose stops the server without the unexpected-exit callback firing.
			Assert.False(unexpectedExit);
		}
	}
}
