using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using AlreDor.Utils;
using Prism.Commands;

namespace AlreDor.ViewModel
{
	public class VMDemo : INotifyPropertyChanged
	{
		#region Data

		#endregion Data

		#region Ctor

		public VMDemo() 
		{
			BuyOnlineCommand = new DelegateCommand(() =>
			                                       {
				                                       try
				                                       {
					                                       CMUtils.CMHelpUtils.OpenWebSales();
				                                       }
				                                       catch (Exception ex)
				                                       {
					                                       Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "OnlineWeb exception: {0}", ex);
				                                       }
			                                       }
			);

			UnlockCommand = new DelegateCommand(() =>
			                                    {
				                                    Close = true;
				                                    VMUtils.OnResetLicence();
			                                    }
			);
		}

		#endregion


		#region Properties
		

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool close;
        public bool Close
        {
	        get 
	        { 
		        return close; 
	        }
	        private set 
	        {
	            if (close == value)
	                return;
				
	            close = value;
				
	            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Close)));
	        }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand btn;
        public ICommand BuyOnlineCommand
        {
	        get 
	        { 
		        return btn; 
	        }
	        private set 
	        {
	            if (Equals(btn, value))
	                return;
				
	            btn = value;
				
	            OnPropertyChanged(new PropertyChangedEventArgs(nameof(BuyOnlineCommand)));
	        }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICommand bto;
        public ICommand UnlockCommand
        {
	        get 
	        { 
		        return bto; 
	        }
	        private set 
	        {
	            if (Equals(bto, value))
	                return;
				
	            bto = value;
				
	            OnPropertyChanged(new PropertyChangedEventArgs(nameof(UnlockCommand)));
	        }
        }

        #endregion Properties

		#region INotifyPropertyChanged Members	
		[field:NonSerialized]

        public event PropertyChangedEventHandler PropertyChanged;	

		[GeneratedCode("PropertyChanged.Fody", "3.4.1.0")]
		[DebuggerNonUserCode]
		protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
		{
			var propertyChanged = PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, eventArgs);
			}
		}

		#endregion INotifyPropertyChanged Members		
	}
}
