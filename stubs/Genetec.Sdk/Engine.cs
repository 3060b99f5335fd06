/*
 * Stand-in for the video-management host SDK (Genetec.Sdk), which is part of the host program and
 * is not rebuilt. Only the types and members that the project calls, in the namespaces it names,
 * working in memory: one Engine holds the entities, answers configuration queries, runs the
 * video-unit enrollment workflow and the request manager, and raises EntitiesInvalidated (local at
 * once, then the server's non-local refresh) whenever an entity changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Queries;
using Genetec.Sdk.WeakEventManagers;
using Genetec.Sdk.Workflows;

namespace Genetec.Sdk
{
	public enum EntityType { None, Role, Area, VideoUnit, Camera, Stream, CustomEntity, SystemConfiguration }

	public enum RoleType : byte { None = 0, Archiver = 5, MediaRouter = 6, Plugin = 13 }

	public enum State { Active, Warning, Error }

	public enum ReportType { Configuration, EntityConfiguration }

	public enum EventType { None, CustomEvent, RecordingStarted, MotionOn }

	public enum ApplicationType { Config, SecurityDesk, Server }

	public interface IEngine
	{
		Entity GetEntity(Guid guid);
		T GetEntity<T>(Guid guid) where T : Entity;
		Entity CreateEntity(string name, EntityType type);
		IReportManager ReportManager { get; }
		IRequestManager RequestManager { get; }
		VideoUnitManager VideoUnitManager { get; }
		ITransactionManager TransactionManager { get; }
		event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
		event EventHandler<LoggedOnEventArgs> LoggedOn;
		event EventHandler<LoggedOffEventArgs> LoggedOff;
	}

	public interface IReportManager
	{
		ReportQuery CreateReportQuery(ReportType type);
	}

	public interface ITransactionManager
	{
		void ExecuteTransaction(Action action);
	}

	public class LoggedOnEventArgs : EventArgs { }

	public class LoggedOffEventArgs : EventArgs { }

	public class RequestManagerContext { }

	public interface IRequestManager
	{
		void AddAsyncRequestHandler<TRequest, TResponse>(Func<TRequest, RequestManagerContext, Task<TResponse>> handler);
		void RemoveAsyncRequestHandler<TRequest, TResponse>(Func<TRequest, RequestManagerContext, Task<TResponse>> handler);
		Task<TResponse> SendRequestAsync<TRequest, TResponse>(Guid recipient, TRequest request);
	}

	/// <summary>In-memory engine: the host server's directory for one process.</summary>
	public class Engine : IEngine, INotifyEntityInvalidated, IReportManager, IRequestManager, ITransactionManager
	{
		private readonly ConcurrentDictionary<Guid, Entity> entities = new ConcurrentDictionary<Guid, Entity>();
		private readonly ConcurrentDictionary<Type, Delegate> handlers = new ConcurrentDictionary<Type, Delegate>();

		public Engine()
		{
			VideoUnitManager = new VideoUnitManager(this);
		}

		public IReportManager ReportManager => this;
		public IRequestManager RequestManager => this;
		public ITransactionManager TransactionManager => this;
		public VideoUnitManager VideoUnitManager { get; }

		public event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
		public event EventHandler<LoggedOnEventArgs> LoggedOn;
		public event EventHandler<LoggedOffEventArgs> LoggedOff;

		/// <summary>Raised for every entity added or changed (the host's own view of its directory).</summary>
		public event Action<Entity, string> EntityChanged;

		public IEnumerable<Entity> Entities => entities.Values;

		public T Add<T>(T entity) where T : Entity
		{
			entity.Engine = this;
			entities[entity.Guid] = entity;
			EntityChanged?.Invoke(entity, "added");
			return entity;
		}

		public Entity GetEntity(Guid guid) => entities.TryGetValue(guid, out Entity e) ? e : null;

		public T GetEntity<T>(Guid guid) where T : Entity => GetEntity(guid) as T;

		public Entity CreateEntity(string name, EntityType type)
		{
			Entity entity = type switch
			{
				EntityType.Area => new Area(),
				EntityType.Camera => new Camera(),
				EntityType.VideoUnit => new VideoUnit(),
				_ => throw new NotSupportedException(type.ToString())
			};
			entity.SetName(name);
			return Add(entity);
		}

		/// <summary>Called by an entity when one of its properties changes.</summary>
		public void OnChanged(Entity entity, string what)
		{
			EntityChanged?.Invoke(entity, what);
			RaiseInvalidated(entity, true);
			// The directory then sends its refresh of the entity to every client.
			Task.Run(async () =>
			{
				await Task.Delay(50);
				RaiseInvalidated(entity, false);
			});
		}

		/// <summary>Raises EntitiesInvalidated for the entity; non-local when the change came from elsewhere.</summary>
		public void RaiseInvalidated(Entity entity, bool isLocalUpdate) =>
			EntitiesInvalidated?.Invoke(this, new EntitiesInvalidatedEventArgs(
				new[] { new EntityUpdateInfo(entity.Guid, entity.EntityType) }, isLocalUpdate));

		ReportQuery IReportManager.CreateReportQuery(ReportType type) => new EntityConfigurationQuery(this);

		void ITransactionManager.ExecuteTransaction(Action action) => action();

		void IRequestManager.AddAsyncRequestHandler<TRequest, TResponse>(Func<TRequest, RequestManagerContext, Task<TResponse>> handler) =>
			handlers[typeof(TRequest)] = handler;

		void IRequestManager.RemoveAsyncRequestHandler<TRequest, TResponse>(Func<TRequest, RequestManagerContext, Task<TResponse>> handler) =>
			handlers.TryRemove(typeof(TRequest), out _);

		/// <summary>Delivers the request to the handler registered for its type (roles of this process).</summary>
		Task<TResponse> IRequestManager.SendRequestAsync<TRequest, TResponse>(Guid recipient, TRequest request)
		{
			if (!handlers.TryGetValue(typeof(TRequest), out Delegate d))
				return Task.FromException<TResponse>(new InvalidOperationException("No handler for " + typeof(TRequest).Name));
			return ((Func<TRequest, RequestManagerContext, Task<TResponse>>)d)(request, new RequestManagerContext());
		}

		internal IEnumerable<Entity> Query(EntityConfigurationQuery query) =>
			entities.Values.Where(query.Matches).OrderBy(e => e.CreatedOrder);
	}

	public static class SdkGuids
	{
		public static readonly Guid SystemConfiguration = new Guid("00000000-0000-0000-0000-000000000007");
	}
}

namespace Genetec.Sdk.EventsArgs
{
	public class EntityUpdateInfo
	{
		public EntityUpdateInfo(Guid entityGuid, EntityType entityType)
		{
			EntityGuid = entityGuid;
			EntityType = entityType;
		}

		public Guid EntityGuid { get; }
		public EntityType EntityType { get; }
	}
}

namespace Genetec.Sdk
{
	public class EntitiesInvalidatedEventArgs : EventArgs
	{
		public EntitiesInvalidatedEventArgs(IReadOnlyList<EventsArgs.EntityUpdateInfo> entities, bool isLocalUpdate)
		{
			Entities = entities;
			IsLocalUpdate = isLocalUpdate;
		}

		public IReadOnlyList<EventsArgs.EntityUpdateInfo> Entities { get; }
		public bool IsLocalUpdate { get; }
	}
}

namespace Genetec.Sdk.WeakEventManagers
{
	public interface INotifyEntityInvalidated
	{
		event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
	}
}
