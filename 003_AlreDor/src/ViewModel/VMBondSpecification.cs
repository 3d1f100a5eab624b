using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using Prism.Commands;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
	public class VMBondSpecification : INotifyPropertyChanged
	{
		public string FromSymbol
		{
			get
			{
				return this.fromSymbol;
			}
			set
			{
				bool flag = string.Equals(this.fromSymbol, value, StringComparison.Ordinal);
				if (!flag)
				{
					this.fromSymbol = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(FromSymbol)));
				}
			}
		}

		public string ToSymbol
		{
			get
			{
				return this.toSymbol;
			}
			set
			{
				bool flag = string.Equals(this.toSymbol, value, StringComparison.Ordinal);
				if (!flag)
				{
					this.toSymbol = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ToSymbol)));
				}
			}
		}

		public double MinDistance
		{
			get
			{
				return this.minDistance;
			}
			set
			{
				this.minDistance = value;
				this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(MinDistance)));
			}
		}

		public double MaxDistance
		{
			get
			{
				return this.maxDistance;
			}
			set
			{
				this.maxDistance = value;
				this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(MaxDistance)));
			}
		}

		public CMBondStyle Style
		{
			get
			{
				return this.style;
			}
			set
			{
				bool flag = this.style == value;
				if (!flag)
				{
					this.style = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Style)));
				}
			}
		}

		public CMColor Color1
		{
			get
			{
				return this.color1;
			}
			set
			{
				bool flag = object.Equals(this.color1, value);
				if (!flag)
				{
					this.color1 = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Color1)));
				}
			}
		}

		public CMColor Color2
		{
			get
			{
				return this.color2;
			}
			set
			{
				bool flag = object.Equals(this.color2, value);
				if (!flag)
				{
					this.color2 = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Color2)));
				}
			}
		}

		public bool HasMaxDistanceChanged
		{
			get
			{
				return this.hasMaxDistanceChanged;
			}
			set
			{
				bool flag = this.hasMaxDistanceChanged == value;
				if (!flag)
				{
					this.hasMaxDistanceChanged = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasMaxDistanceChanged)));
				}
			}
		}

		public bool IsPrimaryBond
		{
			get
			{
				return this.isPrimaryBond;
			}
			set
			{
				bool flag = this.isPrimaryBond == value;
				if (!flag)
				{
					this.isPrimaryBond = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsPrimaryBond)));
				}
			}
		}

		public bool ShowLabel
		{
			get
			{
				return this.showLabel;
			}
			set
			{
				bool flag = this.showLabel == value;
				if (!flag)
				{
					this.showLabel = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowLabel)));
				}
			}
		}

		public string CoordinationDescription
		{
			get
			{
				return this.coordinationDescription;
			}
			set
			{
				bool flag = string.Equals(this.coordinationDescription, value, StringComparison.Ordinal);
				if (!flag)
				{
					this.coordinationDescription = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CoordinationDescription)));
				}
			}
		}

		public ICommand ToSelectCommand
		{
			get
			{
				return this.toSelectCommand;
			}
			private set
			{
				bool flag = object.Equals(this.toSelectCommand, value);
				if (!flag)
				{
					this.toSelectCommand = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ToSelectCommand)));
				}
			}
		}

		public ICommand FromSelectCommand
		{
			get
			{
				return this.fromSelectCommand;
			}
			private set
			{
				bool flag = object.Equals(this.fromSelectCommand, value);
				if (!flag)
				{
					this.fromSelectCommand = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(FromSelectCommand)));
				}
			}
		}

		public ICommand ExploreDistancesCommand
		{
			get
			{
				return this.exploreDistancesCommand;
			}
			private set
			{
				bool flag = object.Equals(this.exploreDistancesCommand, value);
				if (!flag)
				{
					this.exploreDistancesCommand = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ExploreDistancesCommand)));
				}
			}
		}

		public CMBondSpecification BondSpecification
		{
			get
			{
				return this.bondSpecification;
			}
			set
			{
				bool flag = object.Equals(this.bondSpecification, value);
				if (!flag)
				{
					this.bondSpecification = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(BondSpecification)));
				}
			}
		}

		public IEnumerable<CMBondStyle> BondStyles
		{
			get
			{
				return Enum.GetValues(typeof(CMBondStyle)).Cast<CMBondStyle>();
			}
		}

		public object Preview
		{
			get
			{
				return this.preview;
			}
			set
			{
				bool flag = object.Equals(this.preview, value);
				if (!flag)
				{
					this.preview = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Preview)));
				}
			}
		}

		public string PreviewDescription
		{
			get
			{
				return this.previewDescription;
			}
			set
			{
				bool flag = string.Equals(this.previewDescription, value, StringComparison.Ordinal);
				if (!flag)
				{
					this.previewDescription = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PreviewDescription)));
				}
			}
		}

		public VMDistanceExplorer DistanceExplorer
		{
			get
			{
				return this.distanceExplorer;
			}
			set
			{
				bool flag = object.Equals(this.distanceExplorer, value);
				if (!flag)
				{
					this.distanceExplorer = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(DistanceExplorer)));
				}
			}
		}

		public CMStructure Structure { get; set; }

		public bool LoadingDistances
		{
			get
			{
				return this.loadingDistances;
			}
			set
			{
				bool flag = this.loadingDistances == value;
				if (!flag)
				{
					this.loadingDistances = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(LoadingDistances)));
				}
			}
		}
        public VMBondSpecification() : this(null)
        {
        }
        public VMBondSpecification(CMBondSpecification spec)
		{
			this.ToSelectCommand = new DelegateCommand<string>(delegate (string symbol)
			{
				Logger.Instance.DebugFormat("Selected ToAtom {0}", symbol);
				this.ToSymbol = symbol;
			});
			this.FromSelectCommand = new DelegateCommand<string>(delegate (string symbol)
			{
				Logger.Instance.DebugFormat("Selected FromAtom {0}", symbol);
				this.FromSymbol = symbol;
			});
			this.ExploreDistancesCommand = new DelegateCommand<object>(new Action<object>(this.OnExploreDistancesCommand));
			this.BondSpecification = spec;
			this.Preview = null;
			this.PreviewDescription = string.Empty;
			this.HasMaxDistanceChanged = false;
			this.LoadingDistances = false;
		}

		private void OnExploreDistancesCommand(object o)
		{
			this.Structure = (o as VMStructure).Structure;
			this.LoadingDistances = true;
			this.DistanceExplorer = new VMDistanceExplorer();
			this.DistanceExplorer.Init(this.Structure, false);
			Task task = Task.Delay(100).ContinueWith(delegate (Task _)
			{
				try
				{
					this.DistanceExplorer.ShowDistances(this.FromSymbol, this.ToSymbol);
				}
				catch (Exception ex)
				{
					Logger.Instance.DebugFormat("ShowDistances failed: {0}", ex);
				}
				finally
				{
					this.LoadingDistances = false;
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
        public event PropertyChangedEventHandler PropertyChanged;

        [GeneratedCode("PropertyChanged.Fody", "3.4.1.0")]
        [DebuggerNonUserCode]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, eventArgs);
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string fromSymbol;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string toSymbol;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double minDistance;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double maxDistance;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CMBondStyle style;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CMColor color1;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CMColor color2;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasMaxDistanceChanged;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool isPrimaryBond;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool showLabel;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string coordinationDescription;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand toSelectCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand fromSelectCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand exploreDistancesCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CMBondSpecification bondSpecification;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private object preview;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string previewDescription;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMDistanceExplorer distanceExplorer;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool loadingDistances;
	}
}
