/*
 * Stand-in for the host SDK's entities (see Engine.cs): plain in-memory objects; a change made
 * through a setter is reported to the engine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Threading;
using Genetec.Sdk.Entities.Video;

namespace Genetec.Sdk.Entities
{
	public abstract class Entity
	{
		private static long order;
		private string name;
		private string description;

		protected Entity(EntityType entityType)
		{
			EntityType = entityType;
			CreatedOrder = Interlocked.Increment(ref order);
		}

		public Engine Engine { get; internal set; }
		internal long CreatedOrder { get; }
		/// <summary>
		/// Here each entity draws a random Guid when it is constructed unless an init value fixes
		/// it, whereas in the host SDK entities come from the engine and the Directory assigns
		/// their Guids.
		/// </summary>
		public Guid Guid { get; init; } = Guid.NewGuid();
		public EntityType EntityType { get; }
		public List<Guid> HierarchicalParents { get; } = new List<Guid>();

		public string Name
		{
			get => name;
			set { name = value; Changed(nameof(Name)); }
		}

		public string Description
		{
			get => description;
			set { description = value; Changed(nameof(Description)); }
		}

		/// <summary>Sets the name without a change notification (creation).</summary>
		public void SetName(string value) => name = value;

		protected void Changed(string what) => Engine?.OnChanged(this, what);

		public override string ToString() => $"{EntityType} '{Name}' {Guid}";
	}

	public class Role : Entity
	{
		private string specificConfiguration;

		public Role() : this(RoleType.Plugin) { }

		protected Role(RoleType type) : base(EntityType.Role)
		{
			Type = type;
			RestrictedConfiguration = new RestrictedConfiguration(this);
		}

		public RoleType Type { get; }
		public Guid SubType { get; init; }
		public bool IsOnline { get; set; } = true;
		public State RunningState { get; set; } = State.Active;
		public ReadOnlyCollection<Guid> RoleServers { get; set; } = new ReadOnlyCollection<Guid>(new List<Guid>());
		public RestrictedConfiguration RestrictedConfiguration { get; }

		public string SpecificConfiguration
		{
			get => specificConfiguration;
			set { specificConfiguration = value; Changed(nameof(SpecificConfiguration)); }
		}

		/// <summary>Sets the configuration as an edit from another application would (non-local refresh only).</summary>
		public void SetSpecificConfigurationFromOutside(string value)
		{
			specificConfiguration = value;
			Engine?.RaiseInvalidated(this, false);
		}
	}

	public class ArchiverRole : Role
	{
		public ArchiverRole() : base(RoleType.Archiver) { }
	}

	public class MediaRouterRole : Role
	{
		public MediaRouterRole() : base(RoleType.MediaRouter) { }
	}

	/// <summary>Private values of a role that only the role and administrators read.</summary>
	public class RestrictedConfiguration
	{
		private readonly Dictionary<string, SecureString> values = new Dictionary<string, SecureString>();
		private readonly Role owner;

		internal RestrictedConfiguration(Role owner) => this.owner = owner;

		public bool TryGetPrivateValue(string key, out SecureString value)
		{
			lock (values)
				return values.TryGetValue(key, out value);
		}

		public void SetPrivateValue(string key, SecureString value)
		{
			lock (values)
				values[key] = value?.Copy();
		}
	}

	public class Area : Entity
	{
		public Area() : base(EntityType.Area) { }

		public List<Guid> Members { get; } = new List<Guid>();

		public void AddCamera(Guid camera)
		{
			Members.Add(camera);
			Engine?.GetEntity(camera)?.HierarchicalParents.Add(Guid);
			Changed("AddCamera " + camera);
		}
	}

	public class VideoUnit : Entity
	{
		private string username;

		public VideoUnit() : base(EntityType.VideoUnit) { }

		public List<Guid> Cameras { get; } = new List<Guid>();
		public System.Net.IPEndPoint EndPoint { get; init; }
		public Dictionary<string, string> SpecialFeatures { get; init; } = new Dictionary<string, string>();

		public string Username
		{
			get => username;
			set { username = value; Changed(nameof(Username)); }
		}
	}

	public class EventToAction
	{
		public EventType EventType { get; init; }
		public string Action { get; init; }
	}

	public class Camera : Entity
	{
		private bool useCustomRecordingSettings;

		public Camera() : base(EntityType.Camera) => RecordingConfiguration = new RecordingConfiguration(this);

		public List<Guid> Streams { get; } = new List<Guid>();
		public RecordingConfiguration RecordingConfiguration { get; }
		public RecordingState RecordingState { get; set; } = RecordingState.Off;
		public List<EventToAction> EventToActions { get; } = new List<EventToAction>();

		public bool UseCustomRecordingSettings
		{
			get => useCustomRecordingSettings;
			set { useCustomRecordingSettings = value; Changed(nameof(UseCustomRecordingSettings)); }
		}

		internal void OnRecordingChanged(string what) => Changed(what);
	}

	public class RecordingConfiguration
	{
		private readonly Camera camera;
		private bool audioRecording;
		private ScheduledRecordingMode[] modes = { ScheduledRecordingMode.OnMotionOrManual };

		internal RecordingConfiguration(Camera camera) => this.camera = camera;

		public bool UseCustomRecordingSettings
		{
			get => camera.UseCustomRecordingSettings;
			set => camera.UseCustomRecordingSettings = value;
		}

		public IReadOnlyList<ScheduledRecordingMode> ScheduledRecordingModes => modes;

		public bool AudioRecording
		{
			get => audioRecording;
			set { audioRecording = value; camera.OnRecordingChanged(nameof(AudioRecording)); }
		}

		public void SetScheduledRecordingModes(IEnumerable<ScheduledRecordingMode> value)
		{
			modes = value.ToArray();
			camera.OnRecordingChanged("ScheduledRecordingModes " + string.Join(",", modes));
			if (modes.Contains(ScheduledRecordingMode.ContinuousRecording))
				camera.RecordingState = RecordingState.On;
		}
	}

	public class Stream : Entity
	{
		public Stream() : base(EntityType.Stream) { }
	}

	/// <summary>The host's business object behind a stream (looked up by name through reflection).</summary>
	public interface IBOStream
	{
		StreamConnectionType ConfiguredConnection { get; set; }
	}

	/// <summary>An audio stream: its connection type is only held by the inner business object.</summary>
	public class AudioStream : Stream
	{
		private readonly BOStream boStream;

		public AudioStream() => boStream = new BOStream(this);

		private class BOStream : IBOStream
		{
			private readonly AudioStream owner;
			private StreamConnectionType configured = StreamConnectionType.UnicastUdp;

			public BOStream(AudioStream owner) => this.owner = owner;

			public StreamConnectionType ConfiguredConnection
			{
				get => configured;
				set { configured = value; owner.Changed("ConfiguredConnection " + value); }
			}
		}
	}

	public class VideoStream : Stream
	{
		private StreamConnectionType preferred = StreamConnectionType.UnicastUdp;

		public StreamConnectionType PreferredConnectionType
		{
			get => preferred;
			set { preferred = value; Changed(nameof(PreferredConnectionType) + " " + value); }
		}
	}

	public class SystemConfiguration : Entity
	{
		public SystemConfiguration() : base(EntityType.SystemConfiguration) { }

		public CustomEvents.ICustomEventService CustomEventService { get; } = new CustomEvents.CustomEventService();
	}
}

namespace Genetec.Sdk.Entities
{
	public enum StreamConnectionType { BestAvailable, UnicastUdp, UnicastTcp, Multicast, RtspStreamOverTcp }
}

namespace Genetec.Sdk.Entities.Video
{

	public enum RecordingState { Off, On, OnLocked, OffLocked }

	public enum ScheduledRecordingMode { Off, ContinuousRecording, OnMotionOrManual, Manual }
}

namespace Genetec.Sdk.Entities.CustomEvents
{
	public class CustomEvent
	{
		public int Id { get; init; }
		public string Name { get; init; }
		public EntityType EntityType { get; init; }
	}

	public interface ICustomEventBuilder
	{
		void SetName(string name);
		void SetEntityType(EntityType type);
		CustomEvent Build();
	}

	public interface ICustomEventService
	{
		IEnumerable<CustomEvent> CustomEvents { get; }
		ICustomEventBuilder CreateCustomEventBuilder();
		System.Threading.Tasks.Task<CustomEvent[]> AddAsync(CustomEvent customEvent);
	}

	internal class CustomEventService : ICustomEventService
	{
		private readonly List<CustomEvent> events = new List<CustomEvent>();

		public IEnumerable<CustomEvent> CustomEvents => events;

		public ICustomEventBuilder CreateCustomEventBuilder() => new Builder();

		public System.Threading.Tasks.Task<CustomEvent[]> AddAsync(CustomEvent customEvent)
		{
			var added = new CustomEvent { Id = 1000 + events.Count, Name = customEvent.Name, EntityType = customEvent.EntityType };
			events.Add(added);
			return System.Threading.Tasks.Task.FromResult(new[] { added });
		}

		private class Builder : ICustomEventBuilder
		{
			private string name;
			private EntityType type;
			public void SetName(string value) => name = value;
			public void SetEntityType(EntityType value) => type = value;
			public CustomEvent Build() => new CustomEvent { Name = name, EntityType = type };
		}
	}
}

namespace Genetec.Sdk.Entities.Utilities
{
	/// <summary>XML (de)serialization of configuration objects.</summary>
	public static class SerializationHelper
	{
		public static string SerializeToString<T>(T value)
		{
			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
			using var writer = new System.IO.StringWriter();
			serializer.Serialize(writer, value);
			return writer.ToString();
		}

		public static T DeserializeFromString<T>(string xml)
		{
			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
			using var reader = new System.IO.StringReader(xml);
			return (T)serializer.Deserialize(reader);
		}
	}
}
