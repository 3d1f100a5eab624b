/*
 * Base class for inspector panels that move a structure's settings to and from the shared user
 * preferences. A panel learns the active structure from ActiveSelectionEvent. Its commands call
 * CMPreferences methods that are found by name, built from the panel title. After either reset, a
 * subclass hook refreshes the panel and the structure is replotted with a ReplotStructureEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using VelriRia;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;

namespace AlreDor.ViewModel;

public class VMInspectorPanelBase : CMInspectorPanel {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand saveAsDefaultsCommand;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand applyToAllStructuresCommand;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand resetToDefaultsCommand;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand factoryResetCommand;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string imagePath;

	public ICommand SaveAsDefaultsCommand { get => saveAsDefaultsCommand; set { if (Equals(saveAsDefaultsCommand, value)) return; saveAsDefaultsCommand = value; OnPropertyChanged(nameof(SaveAsDefaultsCommand)); } }
	public ICommand ApplyToAllStructuresCommand { get => applyToAllStructuresCommand; set { if (Equals(applyToAllStructuresCommand, value)) return; applyToAllStructuresCommand = value; OnPropertyChanged(nameof(ApplyToAllStructuresCommand)); } }
	public ICommand ResetToDefaultsCommand { get => resetToDefaultsCommand; set { if (Equals(resetToDefaultsCommand, value)) return; resetToDefaultsCommand = value; OnPropertyChanged(nameof(ResetToDefaultsCommand)); } }
	public ICommand FactoryResetCommand { get => factoryResetCommand; set { if (Equals(factoryResetCommand, value)) return; factoryResetCommand = value; OnPropertyChanged(nameof(FactoryResetCommand)); } }

	public IList<CMStructure> Structures { get; set; }

	private static string ImageRoot = "pack://application:,,,/AlreDor;component";
	private static string ImagePrefix = "Inspector/CM";
	/// <summary>
	/// Icon is computed from ImagePath, so this setter also announces Icon. For an ImagePath of
	/// "Atoms", the Icon string ends in "/Resources/Inspector/CMAtoms.png".
	/// </summary>
	public string ImagePath { get => imagePath; set { if (Equals(imagePath, value)) return; imagePath = value; OnPropertyChanged(nameof(Icon)); OnPropertyChanged(nameof(ImagePath)); } }
	public string Icon => ImageRoot + "/Resources/" + ImagePrefix + ImagePath + ".png";

	/// <summary>
	/// Static and lazy: preferences load on first use by any panel, and every panel then shares the
	/// same instance.
	/// </summary>
	static Lazy<Preferences<CMPreferences>> LazyPreferences = new(() => Preferences<CMPreferences>.Load());
	protected static Preferences<CMPreferences> Preferences => LazyPreferences.Value;
	protected static CMPreferences UserPreferences => Preferences.UserPreferences;

	INavigationService NavigationService;
	protected IEventAggregator EventAggregator;
	protected CMStructure Structure;
	private ReplotStructureEvent UpdateAndReplotStructureEvent;
	protected string PreferencesRegion;
	protected VMStructure PrimarySelection;

	/// <summary>
	/// In the designer no services are resolved and no event is subscribed or fetched, so only the
	/// commands and PreferencesRegion are set. The title becomes PreferencesRegion, so it must
	/// match the CMPreferences method names used below, such as Set{title}Defaults.
	/// </summary>
	public VMInspectorPanelBase(string title) : base(title) {
		bool designMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());
		if (!designMode) {
			NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
			EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
			EventAggregator.GetEvent<ActiveSelectionEvent>().Subscribe(ActiveSelectionEventHandler, ThreadOption.PublisherThread);
			UpdateAndReplotStructureEvent = EventAggregator.GetEvent<ReplotStructureEvent>();
		}
		// Save and apply-to-all go through VMUtils.CheckCommandDemoVersion, while the two reset
		// commands call their handlers directly.
		SaveAsDefaultsCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnSaveDefaultsCommand));
		ApplyToAllStructuresCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnApplyToAllStructuresCommand));
		ResetToDefaultsCommand = new DelegateCommand(OnResetToDefaultsCommand);
		FactoryResetCommand = new DelegateCommand(OnFactoryResetCommand);
		PreferencesRegion = title;
	}

	/// <summary>
	/// Null selections are ignored. Structure is set before the hook runs and PrimarySelection only
	/// after it, so an override still sees the previous PrimarySelection.
	/// </summary>
	private void ActiveSelectionEventHandler(VMStructure structure) {
		if (structure != null) {
			Structure = structure.Structure;
			OnActiveSelectionEventHandler();
			PrimarySelection = structure;
		}
	}

	protected virtual void OnActiveSelectionEventHandler() { }

	/// <summary>
	/// Falls back to the active Structure. The structure replots itself first, and then the event
	/// is published with this panel as sender.
	/// </summary>
	protected void ReplotAndUpdatePreview(CMStructure structure = null) {
		CMStructure s = structure ?? Structure;
		s.ReplotAndUpdatePreview();
		UpdateAndReplotStructureEvent.Publish(new ReplotStructureEventArgs(s, this));
	}

	private void OnSaveDefaultsCommand() {
		OnSaveDefaults();
	}

	/// <summary>
	/// Stores the current settings as defaults without saving them, applies them to every
	/// structure, records the list change for undo, and then reloads the user preferences.
	/// </summary>
	private void OnApplyToAllStructuresCommand() {
		OnApplyToAllStructures();
		VMUndo.Instance.NoteStructuresListChanged();
		Preferences.ReloadUserPreferences();
	}

	private void OnResetToDefaultsCommand() {
		OnResetToDefaults(Structure);
		OnActiveSelectionEventHandler();
		ReplotAndUpdatePreview();
	}

	private void OnFactoryResetCommand() {
		OnFactoryReset();
		OnActiveSelectionEventHandler();
		ReplotAndUpdatePreview();
	}

	/// <summary>
	/// Invokes Set{PreferencesRegion}Defaults with the active Structure. If no public method has
	/// that name, GetMethod returns null and Invoke throws. Preferences are written only when save
	/// is true.
	/// </summary>
	private void OnSaveDefaults(bool save = true) {
		MethodInfo methodInfo = Preferences.UserPreferences.GetType().GetMethod($"Set{PreferencesRegion}Defaults");
		methodInfo.Invoke(Preferences.UserPreferences, new object[] { Structure });
		if (save) {
			Preferences.Save();
		}
	}

	/// <summary>
	/// Structures must be set first. For each structure, the defaults are applied, it is replotted,
	/// and one replot event is published.
	/// </summary>
	private void OnApplyToAllStructures() {
		OnSaveDefaults(save: false);
		foreach (CMStructure item in Structures) {
			OnResetToDefaults(item);
			item.ReplotAndUpdatePreview();
			ReplotAndUpdatePreview(item);
		}
	}

	/// <summary>
	/// Invokes Apply{PreferencesRegion} on the user preferences, passing the given structure rather
	/// than always the active one.
	/// </summary>
	private void OnResetToDefaults(CMStructure structure) {
		MethodInfo methodInfo = Preferences.UserPreferences.GetType().GetMethod($"Apply{PreferencesRegion}");
		methodInfo.Invoke(Preferences.UserPreferences, new object[] { structure });
	}

	/// <summary>
	/// Invokes the parameterless Load{PreferencesRegion}Factory, applies the result to the active
	/// Structure, and then saves the preferences.
	/// </summary>
	private void OnFactoryReset() {
		MethodInfo methodInfo = Preferences.UserPreferences.GetType().GetMethod($"Load{PreferencesRegion}Factory");
		methodInfo.Invoke(Preferences.UserPreferences, new object[] { });
		OnResetToDefaults(Structure);
		Preferences.Save();
	}
}
