/*
 * View model for a graphics export dialog: it holds the chosen format, whether output is vector or
 * pixel based, whether a transparent background can be offered, a magnification factor and a text
 * summary of the output size. The constructor reads the export resolution from user preferences,
 * derives a magnification from the screen DPI and selects tab 2, which makes PNG the starting
 * format. Tab changes and the format commands both go through OnXPSCommand or OnPixelGraphic,
 * which keep VectorGraphic, AllowTransparentBackground and ExportFormat in step. Changes to Width,
 * Height or Magnification rebuild OutputInformation and refresh whether OK can run.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;

namespace AlreDor.ViewModel
{
	/// <summary>
	/// Relies on VMMenuBase for the OK command, its texts and property change notification.
	/// </summary>
	public class VMExportGraphics : VMMenuBase, IVMExportGraphics
	{
		#region Ctor
				
		public VMExportGraphics() : 
			base("Export Graphics" )
		{
			// The container is not resolved in the designer, so NavigationService stays null there
			// and anything that uses it must not run at design time.
			var inDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());

			if (!inDesignMode)
			{
				NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
			}

			ExportGraphicsResolution = UserPreferences.ExportGraphicsResolution;
			// Clamps the stored resolution to at least 72 dpi, so a stored 0 or 50 becomes 72 and
			// later divisions by it stay positive.
			ExportGraphicsResolution = Math.Max(ExportGraphicsResolution, 72d);

			OkText = "Next...";
			ShowHelp = true;
			
			XPSCommand = new DelegateCommand(OnXPSCommand);
			// Each pixel command passes its own format to OnPixelGraphic, which also decides
			// whether transparency is offered.
			TIFFCommand = new DelegateCommand(() => OnPixelGraphic(ExportFormat.TIFF));
			PNGCommand = new DelegateCommand(() => OnPixelGraphic(ExportFormat.PNG));
			JPEGCommand = new DelegateCommand(() => OnPixelGraphic(ExportFormat.JPEG));
			BMPCommand = new DelegateCommand(() => OnPixelGraphic(ExportFormat.BMP));
			GIFCommand = new DelegateCommand(() => OnPixelGraphic(ExportFormat.GIF));

			AllowTransparentBackground = true;
			TransparentBackground = false;
			// These starting values are overwritten when SelectedTabIndex is set to 2 below, which
			// selects PNG and sets VectorGraphic back to false.
			VectorGraphic = true;
			
			var dpi = WindowsUtil.GetDPI();
			// Scales the screen size to the export resolution, e.g. a 300 dpi export on a 96 dpi
			// screen gives 300 / 96 = 3.125; without a DPI reading the factor falls back to 2.
			if (dpi.HasValue) Magnification = ExportGraphicsResolution / dpi.Value.Width;
			else Magnification = 2;
			
			// Builds OutputInformation even when the Magnification setter returned early because
			// the value did not change.
			OnMagnificationChanged();
			// The backing field starts at 0, so assigning 2 always runs OnSelectedTabIndexChanged
			// and selects PNG.
			SelectedTabIndex = 2;
			ExportFormatBackup = ExportFormat.PNG;
		}

		#endregion Ctor		

		#region Help
		
		/// <summary>
		/// Selects the XPS vector format for the export.
		/// </summary>
		void OnXPSCommand()
		{
			// AllowTransparentBackground is left as the last pixel format set it.
			VectorGraphic = true;
			ExportFormat = ExportFormat.XPS;
		}

		/// <summary>
		/// Selects a pixel based format for the export; transparency
		/// is allowed only for formats that support it.
		/// </summary>
		/// <param name="format"></param>
		void OnPixelGraphic( ExportFormat format)
		{
			// JPEG, BMP and GIF get no transparent background; TIFF, PNG and any other format
			// allow it. TransparentBackground itself is not changed here, only whether it is
			// offered.
			switch (format)
			{
				case ExportFormat.JPEG :
				case ExportFormat.BMP : 
				case ExportFormat.GIF :  
					AllowTransparentBackground = false;
				break;
				default : 
					AllowTransparentBackground = true;
				break;
			}
			
			VectorGraphic = false;
			// ExportFormatBackup keeps the last pixel format; OnXPSCommand does not touch it, so
			// it still holds that choice after switching to XPS.
			ExportFormatBackup = ExportFormat = format;			
		}
		
		void OnMagnificationChanged()
		{
			// Pixels per centimetre at the export resolution, used to turn pixel sizes back into
			// printed sizes.
			var ppcm = ExportGraphicsResolution / 2.54d;
			// Example: Width 400, Height 320, Magnification 3.125 at 300 dpi gives 1250 x 1000
			// pixels and, with about 118.11 pixels per cm, 10.58 x 8.47 cm.
			OutputInformation  = string.Format("Output Size:\t{0:F0} x {1:F0} pixels\n\t\t{2:F2} x {3:F2} cm at {4:F0} dpi", Width * Magnification, Height * Magnification, Width * Magnification / ppcm, Height * Magnification / ppcm, ExportGraphicsResolution);
			
			(OkCommand as DelegateCommandBase).RaiseCanExecuteChanged();
		}
		
		/// <summary>
		/// Tabs 0 to 5 map to XPS, TIFF, PNG, JPEG, BMP and GIF. Any other index resets the tab to
		/// 2, which re-enters the setter and selects PNG.
		/// </summary>
		void OnSelectedTabIndexChanged()
		{
			switch (SelectedTabIndex)
			{
				case 0 : 
					OnXPSCommand();
					break;
				case 1 : 
					OnPixelGraphic(ExportFormat.TIFF);
					break;
				case 2 : 
					OnPixelGraphic(ExportFormat.PNG);
					break;
				case 3 : 
					OnPixelGraphic(ExportFormat.JPEG);
					break;
				case 4 :
					OnPixelGraphic(ExportFormat.BMP);
					break;
				case 5 : 
					OnPixelGraphic(ExportFormat.GIF);
					break;
				default : 
					SelectedTabIndex = 2;
					break;
			}
		}
				
		/// <summary>
		/// Returns true at once when the warning is turned off. Otherwise it shows the warning
		/// dialog: OK returns true and reads the user's choice about seeing the warning again,
		/// while anything else returns false and keeps the warning on. Either way the preference is
		/// written back.
		/// </summary>
		public bool UseVectorGraphics()
		{
			var response = true;
			var showWarning = UserPreferences.ShowExportVectorGraphicsWarning;																			
			if (showWarning)
			{
				var navigationParameters = new NavigationParameters();
				var results = new NavigationParameters();
				navigationParameters.Add(nameof(UserPreferences.ShowExportVectorGraphicsWarning), showWarning);

				var isOkPressed = NavigationService.ShowExportVectorGraphicsWarning(navigationParameters, results);
				// Anything other than true, including a dialog closed without a result, counts as
				// Cancel.
				if (isOkPressed == true)
				{
					showWarning = Convert.ToBoolean(results[nameof(UserPreferences.ShowExportVectorGraphicsWarning)]);
					response = true;
				}
				else
				{
					//Cancel pressed
					response = false;
				}
				
				// The preference key comes from the member expression, so it follows the property
				// name instead of a hard-coded string.
				Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.ShowExportVectorGraphicsWarning), showWarning);
			}
			
			return response;
		}

		#endregion Help
		
		#region OkCancel Button Commands

		#region CanExecute OkCommand

		/// <summary>
		/// OK is enabled only for a positive magnification; 0 or a negative value disables it.
		/// </summary>
		protected override bool CanExecuteOkCommand() => Magnification > 0;

		#endregion CanExecute OkCommand

		#endregion OkCommand Button Commands

		#region Properties
		
		protected static CMPreferences UserPreferences { get { return Preferences.UserPreferences; } }

		/// <summary>
		/// Loaded once for the type and shared by every instance; UserPreferences reads through it.
		/// </summary>
		private static CMUtils.Preferences<CMPreferences> Preferences = CMUtils.Preferences<CMPreferences>.Load();
		
		
		/// <summary>
		/// Whether the view may offer a transparent background; OnPixelGraphic sets it from the
		/// chosen format.
		/// </summary>
		public bool AllowTransparentBackground
        {
	        get 
	        { 
		        return allowtransparentbackground; 
	        }
	        set 
	        {
	            if (allowtransparentbackground == value)
	                return;
				
	             
	            allowtransparentbackground = value;

		       
	            OnPropertyChanged(nameof(AllowTransparentBackground));
	        }
        }
        
        public bool TransparentBackground
        {
	        get 
	        { 
		        return transparentbackground; 
	        }
	        set 
	        {
	            if (transparentbackground == value)
	                return;
				
	             
	            transparentbackground = value;

		       
	            OnPropertyChanged(nameof(TransparentBackground));
	        }
        }

        public bool VectorGraphic
        {
	        get 
	        { 
		        return vectorgraphic; 
	        }
	        set 
	        {
	            if (vectorgraphic == value)
	                return;
				
	             
	            vectorgraphic = value;

		       
	            OnPropertyChanged(nameof(VectorGraphic));
	        }
        }


        /// <summary>
        /// The setter rebuilds the output text and the OK state before raising its own
        /// notification.
        /// </summary>
        public double Magnification
        {
	        get 
	        { 
		        return magnification; 
	        }
	        set 
	        {
	            if (magnification == value)
	                return;

	            magnification = value;

				OnMagnificationChanged();
	            OnPropertyChanged(nameof(Magnification));
	        }
        }
		
		public string OutputInformation
        {
	        get 
	        { 
		        return outputinformation; 
	        }
	        set 
	        {
	            if (string.Equals(outputinformation, value, StringComparison.Ordinal))
	                return;

	             
	            outputinformation = value;

		       
	            OnPropertyChanged(nameof(OutputInformation));
	        }
        }

		/// <summary>
		/// Changed only through the format commands and tab selection, never from outside.
		/// </summary>
		public ExportFormat ExportFormat
        {
	        get 
	        { 
		        return exportformat; 
	        }
	        private set 
	        {
	            if (exportformat == value)
	                return;
							       
	            exportformat = value;

		       
	            OnPropertyChanged(nameof(ExportFormat));
	        }
        }

		public ICommand XPSCommand
        {
	        get 
	        { 
		        return xpscommand; 
	        }
	        private set 
	        {
	            if (Equals(xpscommand, value))
	                return;
				
	            xpscommand = value;
				
	            OnPropertyChanged(nameof(XPSCommand));
	        }
        }
        
        public ICommand TIFFCommand
        {
	        get 
	        { 
		        return tiffcommand; 
	        }
	        private set 
	        {
	            if (Equals(tiffcommand, value))
	                return;
				
	             
	            tiffcommand = value;
				
	            OnPropertyChanged(nameof(TIFFCommand));
	        }
        }
        
        public ICommand PNGCommand
        {
	        get 
	        { 
		        return pngcommand; 
	        }
	        private set 
	        {
	            if (Equals(pngcommand, value))
	                return;
				
	             
	            pngcommand = value;
				
	            OnPropertyChanged(nameof(PNGCommand));
	        }
        }
        
        public ICommand JPEGCommand
        {
	        get 
	        { 
		        return jpegcommand; 
	        }
	        private set 
	        {
	            if (Equals(jpegcommand, value))
	                return;
				
	             
	            jpegcommand = value;
				
	            OnPropertyChanged(nameof(JPEGCommand));
	        }
        }
        
        public ICommand BMPCommand
        {
	        get 
	        { 
		        return bmpcommand; 
	        }
	        private set 
	        {
	            if (Equals(bmpcommand, value))
	                return;
				
	             
	            bmpcommand = value;
				
	            OnPropertyChanged(nameof(BMPCommand));
	        }
        }
				
        public ICommand GIFCommand
        {
	        get 
	        { 
		        return gifcommand; 
	        }
	        private set 
	        {
	            if (Equals(gifcommand, value))
	                return;
				
	             
	            gifcommand = value;
				
	            OnPropertyChanged(nameof(GIFCommand));
	        }
        }
		
		public bool XPSSelected
        {
	        get 
	        { 
		        return xpsselected; 
	        }
	        set 
	        {
	            if (xpsselected == value)
	                return;
				
	             
	            xpsselected = value;

		       
	            OnPropertyChanged(nameof(XPSSelected));
	        }
        }			
		
		public bool TIFFSelected
        {
	        get 
	        { 
		        return tiffselected; 
	        }
	        set 
	        {
	            if (tiffselected == value)
	                return;
				
	             
	            tiffselected = value;

		       
	            OnPropertyChanged(nameof(TIFFSelected));
	        }
        }			

		public bool PNGSelected
        {
	        get 
	        { 
		        return pngselected; 
	        }
	        set 
	        {
	            if (pngselected == value)
	                return;
				
	             
	            pngselected = value;

		       
	            OnPropertyChanged(nameof(PNGSelected));
	        }
        }			
		
		public bool JPEGSelected
        {
	        get 
	        { 
		        return jpegselected; 
	        }
	        set 
	        {
	            if (jpegselected == value)
	                return;
				
	             
	            jpegselected = value;

		       
	            OnPropertyChanged(nameof(JPEGSelected));
	        }
        }			
		
		public bool BMPSelected
        {
	        get 
	        { 
		        return bmpselected; 
	        }
	        set 
	        {
	            if (bmpselected == value)
	                return;
				
	             
	            bmpselected = value;

		       
	            OnPropertyChanged(nameof(BMPSelected));
	        }
        }
		
		public bool GIFSelected
        {
	        get 
	        { 
		        return gifselected; 
	        }
	        set 
	        {
	            if (gifselected == value)
	                return;
				
	             
	            gifselected = value;

		       
	            OnPropertyChanged(nameof(GIFSelected));
	        }
        }

		/// <summary>
		/// Rebuilds the output text for the new size and also raises a notification for
		/// Magnification.
		/// </summary>
		public double Width
        {
	        get 
	        { 
		        return width; 
	        }
	        set 
	        {
	            if (width == value)
	                return;
				
	             
	            width = value;

				OnMagnificationChanged();

		       
	            OnPropertyChanged(nameof(Magnification));
	            OnPropertyChanged(nameof(Width));
	        }
        }
        
        /// <summary>
        /// Handled the same way as Width: output text, then notifications for Magnification and
        /// Height.
        /// </summary>
        public double Height
        {
	        get 
	        { 
		        return height; 
	        }
	        set 
	        {
	            if (height == value)
	                return;
				
	             
	            height = value;

				OnMagnificationChanged();
		       
	            OnPropertyChanged(nameof(Magnification));
	            OnPropertyChanged(nameof(Height));
	        }
        }				
		
		#endregion Properties

		#region Fields

		/// <summary>
		/// Public field without change notification; it holds the last pixel format chosen.
		/// </summary>
		public ExportFormat ExportFormatBackup;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool allowtransparentbackground;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool transparentbackground;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool vectorgraphic;
				
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        double magnification;
				
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string outputinformation;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ExportFormat exportformat;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand xpscommand;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand tiffcommand;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand pngcommand;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand jpegcommand;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand bmpcommand;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand gifcommand;
				
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool xpsselected;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool tiffselected;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool pngselected;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool jpegselected;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool bmpselected;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool gifselected;
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        double width;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        double height;
		
		/// <summary>
		/// Starts at 0, which is why the constructor's assignment of 2 takes effect.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int selectedTabIndex;
		
		/// <summary>
		/// Export resolution in dpi, at least 72 after the constructor.
		/// </summary>
		double ExportGraphicsResolution;
		
		INavigationService NavigationService;
				
		#endregion Fields
		#region INotifyPropertyChanged Members

		 #region Selected Tab Index	
			/// <summary>
			/// Gets the SelectedTabIndex property.
			/// </summary>
			public int SelectedTabIndex
			{
				get
				{
					return selectedTabIndex;
				}

				// The format is updated before the index notification, so listeners already see
				// the matching format. When the index is out of range, the nested reset raises a
				// notification for 2 before the outer call raises its own.
				set
				{
					if (selectedTabIndex == value)
					{
						return;
					}

					selectedTabIndex = value;
					OnSelectedTabIndexChanged();
					OnPropertyChanged(nameof(SelectedTabIndex));
				}
			}
		#endregion Selected Tab Index	

		#endregion
	}
}
