/*
 * Stand-in for the workspace part of the video-management host SDK: the configuration tool that
 * loads modules and shows configuration pages (a WPF host program, not rebuilt). Only the members
 * that EllaRel calls; the host that drives the pages is not part of this stand-in.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Genetec.Sdk.Workspace
{
	public class Workspace
	{
		public IEngine Sdk { get; }
		public ApplicationType ApplicationType { get; }
		public WorkspaceServices Services { get; } = new WorkspaceServices();
	}

	public class WorkspaceServices
	{
		/// <summary>The configuration tool registers its services; none is registered here.</summary>
		public T Get<T>() where T : class => null;
	}
}

namespace Genetec.Sdk.Workspace.Modules
{
	public abstract class Module
	{
		public Workspace Workspace { get; set; }

		public abstract void Load();

		public abstract void Unload();
	}
}

namespace Genetec.Sdk.Workspace.Services
{
	using Genetec.Sdk.Workspace.Pages;

	public interface IConfigurationService
	{
		void Register(ConfigPage page);

		void Unregister(ConfigPage page);
	}
}

namespace Genetec.Sdk.Workspace.Pages
{
	/// <summary>A page shown for the selected entity; the host sets Entity, then calls Refresh, Save, Activate, Deactivate.</summary>
	public abstract class ConfigPage : INotifyPropertyChanged
	{
		private bool isDirty;

		public event PropertyChangedEventHandler PropertyChanged;

		public Workspace Workspace { get; private set; }
		public FrameworkElement View { get; protected set; }
		public bool IsVisible { get; protected set; }
		protected Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

		public bool IsDirty
		{
			get => isDirty;
			protected set
			{
				isDirty = value;
				OnPropertyChanged(nameof(IsDirty));
			}
		}

		protected abstract EntityType EntityType { get; }
		protected abstract string Name { get; }
		protected abstract Guid Entity { set; }

		public void Initialize(Workspace workspace) => Workspace = workspace;

		protected abstract void Refresh();

		protected abstract void Save();

		protected virtual void Activate() { }

		protected virtual void Deactivate() { }

		protected void OnPropertyChanged(string propertyName) =>
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}

namespace Genetec.Sdk.Entities.Utilities
{
	public static class EntityIconExtensions
	{
		/// <summary>The host's entity icons are not rebuilt: a blank 16x16 placeholder.</summary>
		public static ImageSource GetIcon(this Entity entity, bool large) =>
			BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
	}
}
