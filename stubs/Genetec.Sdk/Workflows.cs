/*
 * Stand-in for the host SDK's queries, workflows and plug-in base (see Engine.cs).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Entities.Video;
using Genetec.Sdk.EventsArgs;

namespace Genetec.Sdk.Queries
{
	public class EntityTypeCollection : List<EntityType> { }

	public class EntityTypeFilter
	{
		internal readonly Dictionary<EntityType, byte[]> Types = new Dictionary<EntityType, byte[]>();

		public void Add(EntityType type) => Types[type] = Array.Empty<byte>();

		public void Add(EntityType type, byte[] subTypes) => Types[type] = subTypes ?? Array.Empty<byte>();

		public void AddRange(IEnumerable<EntityType> types)
		{
			foreach (EntityType type in types)
				Add(type);
		}
	}

	public class QueryCompletedEventArgs : EventArgs
	{
		public QueryCompletedEventArgs(DataTable data) => Data = data;

		public DataTable Data { get; }
	}

	public abstract class ReportQuery
	{
		public abstract IAsyncResult BeginQuery(AsyncCallback callback, object state);

		public QueryCompletedEventArgs EndQuery(IAsyncResult asyncResult) => ((Task<QueryCompletedEventArgs>)asyncResult).Result;
	}

	/// <summary>Rows of the entities that pass the filters, first column "Guid".</summary>
	public class EntityConfigurationQuery : ReportQuery
	{
		private readonly Engine engine;

		internal EntityConfigurationQuery(Engine engine) => this.engine = engine;

		public EntityTypeFilter EntityTypeFilter { get; } = new EntityTypeFilter();
		public List<Guid> EntityGuids { get; } = new List<Guid>();
		public List<Guid> CustomEntityTypes { get; } = new List<Guid>();
		public bool DownloadAllRelatedData { get; set; }
		public bool StrictResults { get; set; }
		public int Page { get; set; }
		public int PageSize { get; set; }

		internal bool Matches(Entity entity)
		{
			if (!EntityTypeFilter.Types.TryGetValue(entity.EntityType, out byte[] subTypes))
				return false;
			if (subTypes.Length > 0 && entity is Role role && !subTypes.Contains((byte)role.Type))
				return false;
			return EntityGuids.Count == 0 || EntityGuids.Contains(entity.Guid);
		}

		public override IAsyncResult BeginQuery(AsyncCallback callback, object state)
		{
			var table = new DataTable();
			table.Columns.Add("Guid", typeof(Guid));
			IEnumerable<Entity> rows = engine.Query(this);
			if (Page > 0 && PageSize > 0)
				rows = rows.Skip((Page - 1) * PageSize).Take(PageSize);
			foreach (Entity entity in rows)
				table.Rows.Add(entity.Guid);

			var completion = new TaskCompletionSource<QueryCompletedEventArgs>(state);
			completion.SetResult(new QueryCompletedEventArgs(table));
			// The callback runs on the calling thread before BeginQuery returns, whereas the host
			// SDK completes a query later, when the server answers.
			callback?.Invoke(completion.Task);
			return completion.Task;
		}
	}
}

namespace Genetec.Sdk.Entities.Video
{
	public class ProductCapability
	{
		public List<string> SpecialFeatures { get; } = new List<string>();
	}

	public class VideoUnitProductInfo
	{
		public string Manufacturer { get; init; }
		public string ProductType { get; init; }
		public ProductCapability ProductCapability { get; } = new ProductCapability();
	}

	public class AddVideoUnitInfo
	{
		public AddVideoUnitInfo(VideoUnitProductInfo product, IPEndPoint endPoint, bool useDefaultCredentials)
		{
			Product = product;
			EndPoint = endPoint;
		}

		public VideoUnitProductInfo Product { get; }
		public IPEndPoint EndPoint { get; }
		public string UserName { get; set; }
		public SecureString Password { get; set; }
		public Dictionary<string, string> SpecialFeatures { get; } = new Dictionary<string, string>();
	}
}

namespace Genetec.Sdk.Workflows.UnitManager
{
	public class AddVideoUnitResponse
	{
		public string Error { get; init; } = "None";
		public string MissingInformation { get; init; } = "None";
	}
}

namespace Genetec.Sdk.Workflows
{
	public enum EnrollmentResult { Added, AlreadyExists, NoAgentRunning, Failed }

	/// <summary>Video-unit enrollment on an Archiver: creates the unit, its camera and streams.</summary>
	public class VideoUnitManager
	{
		private readonly Engine engine;

		internal VideoUnitManager(Engine engine) => this.engine = engine;

		public event EventHandler<UnitEnrolledEventArgs> EnrollmentStatusChanged;

		/// <summary>The product catalog: the generic RTSP stream product.</summary>
		public IEnumerable<VideoUnitProductInfo> FindProductsByManufacturer(string manufacturer)
		{
			// Only the one generic RTSP product is listed here, and any other manufacturer gets an
			// empty result, whereas the host's catalog lists the products of every supported
			// manufacturer.
			var rtsp = new VideoUnitProductInfo { Manufacturer = "Generic Stream", ProductType = "RTSP" };
			rtsp.ProductCapability.SpecialFeatures.Add("StreamUri");
			return new[] { rtsp }.Where(p => p.Manufacturer == manufacturer);
		}

		public Task<UnitManager.AddVideoUnitResponse> AddVideoUnit(AddVideoUnitInfo info, Guid archiver) =>
			AddVideoUnit(info, archiver, Guid.Empty);

		public Task<UnitManager.AddVideoUnitResponse> AddVideoUnit(AddVideoUnitInfo info, Guid archiver, Guid area)
		{
			if (engine.GetEntity(archiver) is not ArchiverRole)
				return Task.FromResult(new UnitManager.AddVideoUnitResponse { Error = "InvalidArchiver" });

			string address = info.EndPoint.Address.ToString();
			int port = info.EndPoint.Port;
			if (engine.Entities.OfType<VideoUnit>().Any(u => Equals(u.EndPoint, info.EndPoint)))
			{
				Raise(address, port, Guid.Empty, EnrollmentResult.AlreadyExists);
				return Task.FromResult(new UnitManager.AddVideoUnitResponse());
			}

			var unit = new VideoUnit { EndPoint = info.EndPoint, SpecialFeatures = new Dictionary<string, string>(info.SpecialFeatures) };
			unit.SetName($"{info.Product.ProductType} - {info.EndPoint}");
			var camera = new Camera();
			camera.SetName(unit.Name);
			camera.HierarchicalParents.Add(unit.Guid);
			var video = new VideoStream();
			video.SetName("Live");
			var audio = new AudioStream();
			audio.SetName("Audio");
			camera.Streams.AddRange(new[] { video.Guid, audio.Guid });
			unit.Cameras.Add(camera.Guid);
			if (area != Guid.Empty)
				unit.HierarchicalParents.Add(area);
			foreach (Entity entity in new Entity[] { video, audio, camera, unit })
				engine.Add(entity);
			unit.Username = info.UserName;
			Raise(address, port, unit.Guid, EnrollmentResult.Added);
			return Task.FromResult(new UnitManager.AddVideoUnitResponse());
		}

		private void Raise(string address, int port, Guid unit, EnrollmentResult result) =>
			Task.Run(() => EnrollmentStatusChanged?.Invoke(this, new UnitEnrolledEventArgs(address, port, unit, result)));
	}

	/// <summary>Raises events and actions on entities; the engine here has none, so nothing is raised.</summary>
	public class ActionManager
	{
		public object BuildEvent(EventType type, Guid entity) => new Events.CustomEventInstance { EventType = type, Entity = entity };

		public void RaiseEvent(Events.CustomEventInstance instance) { }
	}
}

namespace Genetec.Sdk.EventsArgs
{
	public class UnitEnrolledEventArgs : EventArgs
	{
		public UnitEnrolledEventArgs(string address, int port, Guid unit, Workflows.EnrollmentResult result)
		{
			Address = address;
			Port = port;
			Unit = unit;
			EnrollmentResult = result;
		}

		public string Address { get; }
		public int Port { get; }
		public Guid Unit { get; }
		public Workflows.EnrollmentResult EnrollmentResult { get; }
	}
}

namespace Genetec.Sdk.Events
{
	public class CustomEventInstance
	{
		public EventType EventType { get; init; }
		public Guid Entity { get; init; }
		public CustomEventId Id { get; set; }
		public string Message { get; set; }
	}
}

namespace Genetec.Sdk.Entities.CustomEvents
{
	public readonly record struct CustomEventId(int Value);
}

namespace Genetec.Sdk.Plugin
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginPropertyAttribute : Attribute
	{
		public PluginPropertyAttribute(Type descriptorType) => DescriptorType = descriptorType;

		public Type DescriptorType { get; }
	}

	public class PluginStateEntry
	{
		public PluginStateEntry(string context, string message)
		{
			Context = context;
			Message = message;
		}

		public string Context { get; }
		public string Message { get; }
		public bool IsWarning { get; set; }
		public bool IsError { get; set; }

		public override string ToString() => $"[{(IsError ? "Error" : IsWarning ? "Warning" : "Ok")}] {Context}: {Message}";
	}

	public class ReportQueryReceivedEventArgs : EventArgs { }

	public abstract class PluginDescriptor
	{
		public abstract string Description { get; }
		public abstract string Name { get; }
		public abstract Guid PluginGuid { get; }
		public virtual bool IsSingleInstance => false;
		public virtual string SpecificDefaultConfig => string.Empty;
		public virtual Bitmap SmallImage => null;
		public virtual Bitmap LargeImage => null;
	}

	/// <summary>Base of a server role plug-in; the host sets Engine and PluginGuid, then calls the hooks.</summary>
	public abstract class Plugin : IDisposable
	{
		public IEngine Engine { get; private set; }
		public Guid PluginGuid { get; private set; }

		/// <summary>Raised for every state the plug-in reports (the host's role state view).</summary>
		public event Action<PluginStateEntry> StateChanged;

		public void Initialize(IEngine engine, Guid pluginGuid)
		{
			Engine = engine;
			PluginGuid = pluginGuid;
		}

		public void Load() => OnPluginLoaded();

		public void Start() => OnPluginStart();

		protected void ModifyPluginState(PluginStateEntry entry) => StateChanged?.Invoke(entry);

		protected abstract void OnPluginLoaded();
		protected abstract void OnPluginStart();
		protected abstract void OnQueryReceived(ReportQueryReceivedEventArgs args);
		protected abstract void Dispose(bool disposing);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
