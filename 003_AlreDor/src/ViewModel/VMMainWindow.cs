using MelteVan;
using AlreDor.Model;
using CMDragDrop.Wpf;
using CMUtils;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Size = System.Windows.Size;

namespace AlreDor.ViewModel
{
	public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		//------------- Live Rotator
		private AutoResetEvent LiveRotationEvent = null;
		/// <summary>
		/// Null until a live-rotation thread is created. A Thread object is not reused once it has
		/// ended, so each new run needs a new instance.
		/// </summary>
		private Thread LiveRotationThread = null;
		/// <summary>
		/// Holds an operating-system pipe handle until it is disposed. The server and the client
		/// connected to it must agree on the pipe name.
		/// </summary>
		private NamedPipeServerStream LiveRotationPipeServer;
		/// <summary>
		/// This is a second, separate pipe server next to LiveRotationPipeServer. Each one holds
		/// its own handle and is connected and disposed on its own.
		/// </summary>
		private NamedPipeServerStream LiveRotationSCPipeServer;

		//---------------------------------------------------------------------------
		//   Products
		//---------------------------------------------------------------------------
		Guid ProductGuid = Guid.Empty;

		//---------------------------------------------------------------------------
		//   Preferences
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private Preferences<CMPreferences> preferences;

		//---------------------------------------------------------------------------
		//   Structure View Models
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ObservableCollection<VMStructure> structures;

		//---------------------------------------------------------------------------
		//   Global Setting classes
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMMainGraphView graph;
		/// <summary>
		/// This is a single VMStructure, separate from the structures collection. Assigning it does
		/// not add anything to that collection.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMStructure structure;

		// Toolbar
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMToolbar toolbar;

		/// <summary>
		/// These toolbar item fields have no DebuggerBrowsable attribute, so unlike most fields in
		/// this class they appear in the debugger's variable views.
		/// </summary>
		private CMToolbarClusterItem ToolbarClusterItem;
		private CMToolbarRangeItem ToolbarRangeItem;
		private CMToolbarRotatorItem ToolbarRotatorItem;
		private CMToolbarViewDirectionItem ToolbarViewDirectionItem;

		/// <summary>
		/// The explicit false is the same as the default for bool.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool isDownloadPending = false;
		/// <summary>
		/// Starts false.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool canShowPreferences;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag01;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag02;

		//------------------------------------------------------------------------
		//    MRU
		//------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private IList<VMRecentFile> recentFilesList;
		/// <summary>
		/// Starts false. The recent-files list is not marked as initialised until code sets this
		/// field.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool recentFilesInted;

		//---------------------------------------------------------------------------
		//   Commands
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command001;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command002;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command003;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command004;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command005;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command006;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command007;
		/// <summary>
		/// The string fields declared among the commands start as null, not as an empty string.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text01;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command008;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command009;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text02;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command010;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command011;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command012;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command013;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command014;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command015;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command016;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command017;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command018;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command019;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command020;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command021;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command022;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command023;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command024;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command025;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command026;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command027;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command028;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command029;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command030;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command031;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command032;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command033;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command034;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command035;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command036;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command037;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command038;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command039;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command040;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command041;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command042;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command043;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command044;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command045;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command046;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command047;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command048;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command049;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command050;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command051;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command052;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command053;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command054;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command055;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command056;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command057;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command058;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command059;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command060;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command061;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command062;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command063;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command064;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command065;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command066;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command067;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command068;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command069;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command070;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command071;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command072;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command073;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text03;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command074;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command075;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command076;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command077;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command078;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command079;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command080;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command081;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command082;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command083;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command084;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command085;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command086;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command087;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command088;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command089;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command090;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command091;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command092;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command093;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command094;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command095;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command096;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command097;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command098;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command099;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command100;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command101;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command102;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command103;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text04;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text05;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text06;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text07;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag03;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag04;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag05;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag06;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command104;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command105;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command106;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command107;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command108;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command109;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command110;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command111;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command112;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command113;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command114;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command115;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command116;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text08;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command117;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command118;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command119;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command120;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command121;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command122;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command123;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command124;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command125;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command126;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command127;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command128;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command129;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command130;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command131;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command132;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command133;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command134;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command135;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text09;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command136;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command137;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command138;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command139;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text10;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command140;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command141;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command142;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command143;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command144;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command145;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command146;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command147;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command148;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command149;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command150;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command151;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command152;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command153;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command154;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command155;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command156;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command157;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command158;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command159;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command160;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command161;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command162;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command163;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command164;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command165;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command166;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command167;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command168;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command169;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command170;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command171;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command172;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command173;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command174;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command175;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command176;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text11;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command177;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command178;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command179;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command180;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command181;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command182;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command183;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag07;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text12;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command184;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command185;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command186;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text13;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command187;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag08;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text14;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command188;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command189;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command190;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command191;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command192;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command193;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command194;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command195;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command196;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command197;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command198;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command199;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command200;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command201;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command202;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command203;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command204;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command205;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command206;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command207;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command208;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command209;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command210;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command211;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command212;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command213;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command214;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command215;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command216;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command217;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command218;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command219;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command220;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command221;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command222;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command223;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command224;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command225;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command226;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command227;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command228;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command229;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command230;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command231;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command232;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text15;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command233;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command234;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command235;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command236;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command237;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command238;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command239;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command240;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag09;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag10;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text16;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text17;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text18;

		//---------------------------------------------------------------------------
		//   Window layout
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value01;
		/// <summary>
		/// Every double in this layout block starts at 0 until it is assigned.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value02;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value03;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value04;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value05;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value06;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value07;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value08;
		/// <summary>
		/// default(GridLength) has a value of 0 and the unit type Auto. It is not 0 pixels and not
		/// star sizing.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private GridLength gridLength01;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private GridLength gridLength02;
		/// <summary>
		/// default(Size) is 0 by 0. That is not Size.Empty, whose width and height are negative
		/// infinity.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private Size size01;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double value09;
		/// <summary>
		/// default(WindowState) is Normal, the enum's zero value.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private WindowState windowState;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag11;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag12;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag13;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag14;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag15;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag16;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag17;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag18;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag19;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag20;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag21;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string text19;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag22;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag23;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag24;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag25;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag26;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag27;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag28;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag29;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag30;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag31;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag32;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag33;
		/// <summary>
		/// Null until assigned. Its type is object, so a reader must cast it before use.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private object objectValue;
		/// <summary>
		/// Declared among the layout fields rather than in the Commands block above.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand command241;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag34;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag35;

		//---------------------------------------------------------------------------
		//   Inspector panel view models
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMDepthFading depthFadingVM;
		/// <summary>
		/// Each inspector panel view model stays null until it is created. Bindings to a null panel
		/// show nothing and do not throw.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMBackground backgroundVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMSelection selectionVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLighting lightingVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMReflectance reflectanceVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMPerspective perspectiveVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMStereo stereoVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMAxes axesVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMSurface surfaceVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLabels labelVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMUnitCell unitCellVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMRadii radiiVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMPolyhedral polyhedralVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLatticePlanes latticePlanesVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMVolumetricData volumetricDataVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLine lineVM;
		/// <summary>
		/// The field name says range item, but its type is VMRange.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMRange rangeItemVM;
		/// <summary>
		/// Typed as the base class VMInspectorPanelBase, so only the base members are reachable
		/// without a cast.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMInspectorPanelBase infoVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMRotator rotatorVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMCluster clusterVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMSpin spinVM;
		/// <summary>
		/// Unlike its neighbours, this field name has no VM suffix.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMAnnotation annotation;

		/// <summary>
		/// This field is static, so every VMMainWindow instance shares the one list. Filling or
		/// replacing it affects all of them, and it stays null until something assigns it.
		/// </summary>
		private static List<CMAtomicScatteringFactor> ScatteringFactors;

		//---------------------------------------------------------------------------
		//   MRU
		//---------------------------------------------------------------------------
		private SmartRecentFilesManager RecentFilesManager = new SmartRecentFilesManager();

		/// <summary>
		/// Null until the toolbar is built.
		/// </summary>
		private CMToolbarContextualItem ViewToolbarItem;
		private CMToolbarTwoStatesItem UtilitiesToolbarItem;

		//---------------------------------------------------------------------------
		//   Events
		//---------------------------------------------------------------------------
		private IEventAggregator EventAggregator;
		/// <summary>
		/// The service fields stay null until they are assigned, and calls through them before that
		/// throw NullReferenceException.
		/// </summary>
		private AlreDor.Services.INavigationService NavigationService;
		private AlreDor.Services.IDisplayMessage DisplayMessage;
		private AlreDor.Services.IProgressBarService MessageSender;
		/// <summary>
		/// The event fields are null until they are fetched, usually from EventAggregator, which
		/// must be set first.
		/// </summary>
		private LegendEvent LegendEvent;
		private ActiveSelectionEvent ActiveSelectionEvent;
		private AtomChangeEvent AtomChangeEvent;
		private AtomHighlightEvent AtomHighlightEvent;

		//--------------------- General tab
		private List<VMInspectorPanelBase> InspectorViewModels;
		/// <summary>
		/// Null until a tab is selected.
		/// </summary>
		private string SelectedInspectorTab;
		/// <summary>
		/// Null until a tab is remembered before a selection. Restoring from it has to handle that
		/// null.
		/// </summary>
		private string LastTabBeforeSelection;

		//---------------------------------------------------------------------------
		//   Rendering
		//---------------------------------------------------------------------------

		/// <summary>
		/// Timer for structure preview.
		/// </summary>
		private System.Timers.Timer StructurePreviewsTimer = null;

		/// <summary>
		/// Retains a task to be executed on the UI thread at a later time, if need be.
		/// </summary>
		private DispatcherOperation PreviewTask = null;

		/// <summary>
		/// Null until preview work is started on a thread of its own. Work done on this thread must
		/// reach WPF objects through the dispatcher.
		/// </summary>
		private Thread PreviewsThread = null;

		/// <summary>
		/// Starts false. Reads and writes are not locked, so a reader on another thread may see a
		/// stale value.
		/// </summary>
		private bool IsSynchronizing;
		/// <summary>
		/// SoundPlayer is IDisposable and holds its loaded sound data until it is disposed.
		/// </summary>
		private SoundPlayer SnapshotSoundPlayer;

		/// <summary>
		/// Null until the dictionary is created. Lookups on a missing group key throw
		/// KeyNotFoundException unless TryGetValue is used.
		/// </summary>
		private Dictionary<string, List<VMInspectorPanelBase>> ViewModelsByInspectorGroup;

		/// <summary>
		/// Starts false, like the other plain bool fields here.
		/// </summary>
		private bool IsPlotting;
		/// <summary>
		/// The literal is a float that is widened to double, so the stored value is the float
		/// nearest 0.01 (about 0.0099999998), not exactly 0.01.
		/// </summary>
		private const double ZoomInFactor = 0.01f;
		/// <summary>
		/// Starts false.
		/// </summary>
		private bool Updating;
		/// <summary>
		/// Starts at -1, which no zero-based index can equal, so a comparison against any real
		/// structure index differs until a value is stored here.
		/// </summary>
		int LastSynchronizingStructure = -1;
		/// <summary>
		/// Starts at 0, the default for int, until a viewport size is saved here.
		/// </summary>
		private int ViewportWidthBackup;
		/// <summary>
		/// Starts at 0. It is paired with ViewportWidthBackup, so set and read the two together.
		/// </summary>
		private int ViewportHeightBackup;

		/// <summary>
		/// PropertyChanged event 
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
