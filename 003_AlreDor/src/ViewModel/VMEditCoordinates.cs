/*
 * Backs a coordinate-editing view with a position and an offset vector, each kept in two forms:
 * orthogonal (screen) and fractional (lattice). UseScreenCoordinates chooses which form the bound
 * X/Y/Z and DeltaX/Y/Z properties read and write, and in screen mode X/Y/Z are shown relative to
 * PlotCentre. Each edit through those properties calls UpdateCoordinates, which derives the other
 * form by multiplying with InvOriMat or OriMat and then raises the EditCoordinates notification.
 * ApplyOffsetCommand only raises ApplyOffset as a property-change signal and changes no values
 * itself.
 */
using CMUtils;
using Prism.Commands;
using Prism.Mvvm;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel
{
    public class VMEditCoordinates : BindableBase
    {
        private bool _useScreenCoordinates;

        public bool UseScreenCoordinates 
        { 
            get => _useScreenCoordinates; 
            // Switching mode changes which stored vectors the X/Y/Z and Delta properties read, so
            // all six are notified even though no vector is touched.
            set 
            { 
                if( _useScreenCoordinates == value ) return; 
                _useScreenCoordinates = value; 
                OnPropertyChanged( PropertyNames.X ); 
                OnPropertyChanged( PropertyNames.Y ); 
                OnPropertyChanged( PropertyNames.Z ); 
                OnPropertyChanged( PropertyNames.DeltaX ); 
                OnPropertyChanged( PropertyNames.DeltaY ); 
                OnPropertyChanged( PropertyNames.DeltaZ ); 
                OnPropertyChanged( PropertyNames.UseScreenCoordinates );
            } 
        }
    
        private bool _isMolecule;

        /// <summary>
        /// Only stored and notified here; nothing in this class reads it.
        /// </summary>
        public bool IsMolecule { get => _isMolecule; set { if( _isMolecule == value ) return; _isMolecule = value; OnPropertyChanged( PropertyNames.IsMolecule ); } }
        

        private CMVector _plotCentre;

        public CMVector PlotCentre 
        { 
            get => _plotCentre; 
            // Screen-mode X/Y/Z are measured from PlotCentre, so replacing it changes their
            // displayed values and they are notified; FracCoordinates is not recomputed.
            set 
            { 
                if( Equals( _plotCentre, value ) ) return; 
                _plotCentre = value; 
                OnPropertyChanged( PropertyNames.X ); 
                OnPropertyChanged( PropertyNames.Y ); 
                OnPropertyChanged( PropertyNames.Z ); 
                OnPropertyChanged( PropertyNames.PlotCentre );
            } 
        }
    
        /// <summary>
        /// UpdateCoordinates uses OriMat for fractional-to-orthogonal and InvOriMat for the
        /// reverse, so a round trip only returns the same vector if the two are inverses. The
        /// constructor leaves both unset, so they must be assigned before any coordinate or delta
        /// setter runs.
        /// </summary>
        private CMMatrix _oriMat;

        public CMMatrix OriMat { get => _oriMat; set { if( Equals( _oriMat, value ) ) return; _oriMat = value; OnPropertyChanged( PropertyNames.OriMat ); } }
        

        private CMMatrix _invOriMat;

        public CMMatrix InvOriMat { get => _invOriMat; set { if( Equals( _invOriMat, value ) ) return; _invOriMat = value; OnPropertyChanged( PropertyNames.InvOriMat ); } }

        /// <summary>
        /// Raised to signal that the coordinates have changed
        /// </summary>
        public const string EditCoordinates = "EditCoordinates";

        private CMVector _fracCoordinates;

        public CMVector FracCoordinates 
        { 
            get => _fracCoordinates; 
            set 
            { 
                // In lattice mode X/Y/Z read this vector directly, hence their notifications.
                if( Equals( _fracCoordinates, value ) ) return; 
                _fracCoordinates = value; 
                OnPropertyChanged( PropertyNames.X ); 
                OnPropertyChanged( PropertyNames.Y ); 
                OnPropertyChanged( PropertyNames.Z ); 
                OnPropertyChanged( PropertyNames.FracCoordinates );
            } 
        }
    
        private CMVector _orthoCoordinates;

        public CMVector OrthoCoordinates 
        { 
            get => _orthoCoordinates; 
            set 
            { 
                if( Equals( _orthoCoordinates, value ) ) return; 
                _orthoCoordinates = value; 
                OnPropertyChanged( PropertyNames.X ); 
                OnPropertyChanged( PropertyNames.Y ); 
                OnPropertyChanged( PropertyNames.Z ); 
                OnPropertyChanged( PropertyNames.OrthoCoordinates );
            } 
        }

        /// <summary>
        /// Get/Set the X coordinate in screen or lattice coordinates
        /// </summary>
        public double X
        {
            get { if( UseScreenCoordinates ) return OrthoCoordinates.X - PlotCentre.X; else return FracCoordinates.X; }
            // The early return compares the displayed value, not the stored one. The component is
            // written in place, bypassing the OrthoCoordinates/FracCoordinates setters, so
            // UpdateCoordinates and an explicit X notification follow. Example: with PlotCentre.X
            // = 2 in screen mode, setting X = 4 stores OrthoCoordinates.X = 6, and X then reads 6
            // - 2 = 4.
            set { if( X == value ) return; if( UseScreenCoordinates ) OrthoCoordinates.X = value + PlotCentre.X; else FracCoordinates.X = value; UpdateCoordinates(); OnPropertyChanged( PropertyNames.X ); }
        }
        public double Y
        {
            get { if( UseScreenCoordinates ) return OrthoCoordinates.Y - PlotCentre.Y; else return FracCoordinates.Y; }
            // As with X, the value is offset by PlotCentre only in screen mode.
            set { if( Y == value ) return; if( UseScreenCoordinates ) OrthoCoordinates.Y = value + PlotCentre.Y; else FracCoordinates.Y = value; UpdateCoordinates(); OnPropertyChanged( PropertyNames.Y ); }
        }
        public double Z
        {
            get { if( UseScreenCoordinates ) return OrthoCoordinates.Z - PlotCentre.Z; else return FracCoordinates.Z; }
            // As with X, the value is offset by PlotCentre only in screen mode.
            set { if( Z == value ) return; if( UseScreenCoordinates ) OrthoCoordinates.Z = value + PlotCentre.Z; else FracCoordinates.Z = value; UpdateCoordinates(); OnPropertyChanged( PropertyNames.Z ); }
        }

        private bool _allowFracDelta;

        /// <summary>
        /// Only stored and notified here; the delta setters do not consult it.
        /// </summary>
        public bool AllowFracDelta 
        { 
            get => _allowFracDelta; 
            set 
            { 
                if (_allowFracDelta == value) return; 
                _allowFracDelta = value; 
                OnPropertyChanged( PropertyNames.AllowFracDelta ); 
            } 
        }

        private CMVector _fracDelta;

        /// <summary>
        /// Lattice-coordinate offset, kept in step with OrthoDelta by UpdateCoordinates.
        /// </summary>
        public CMVector FracDelta 
        { 
            get => _fracDelta; 
            set 
            { 
                if( Equals( _fracDelta, value ) ) return; 
                _fracDelta = value; 
                OnPropertyChanged( PropertyNames.DeltaX ); 
                OnPropertyChanged( PropertyNames.DeltaY ); 
                OnPropertyChanged( PropertyNames.DeltaZ ); 
                OnPropertyChanged( PropertyNames.FracDelta );
            } 
        }
    
        private CMVector _orthoDelta;

        public CMVector OrthoDelta 
        { 
            get => _orthoDelta; 
            set 
            { 
                if( Equals( _orthoDelta, value ) ) return; 
                _orthoDelta = value; 
                OnPropertyChanged( PropertyNames.DeltaX ); 
                OnPropertyChanged( PropertyNames.DeltaY ); 
                OnPropertyChanged( PropertyNames.DeltaZ ); 
                OnPropertyChanged( PropertyNames.OrthoDelta );
            } 
        }

        public double DeltaX
        {
            get { if( UseScreenCoordinates ) return OrthoDelta.X; else return FracDelta.X; }
            // Unlike X, the delta is a plain offset and is not shifted by PlotCentre. The
            // component is written in place, then UpdateCoordinates converts both position and
            // delta into the other form.
            set { if( DeltaX == value ) return; if( UseScreenCoordinates ) OrthoDelta.X = value; else FracDelta.X = value; UpdateCoordinates(); OnPropertyChanged( PropertyNames.DeltaX ); }
        }
        public double DeltaY
        {
            get { if( UseScreenCoordinates ) return OrthoDelta.Y; else return FracDelta.Y; }
            set { if( DeltaY == value ) return; if( UseScreenCoordinates ) OrthoDelta.Y = value; else FracDelta.Y = value; UpdateCoordinates(); OnPropertyChanged( PropertyNames.DeltaY ); }
        }
        public double DeltaZ
        {
            get { if( UseScreenCoordinates ) return OrthoDelta.Z; else return FracDelta.Z; }
            set { if( DeltaZ == value ) return; if( UseScreenCoordinates ) OrthoDelta.Z = value; else FracDelta.Z = value; UpdateCoordinates(); OnPropertyChanged( PropertyNames.DeltaZ ); }
        }

        /// <summary>
        /// Name raised through PropertyChanged by ApplyOffsetCommand; no property has this name, so
        /// it serves as a signal for listeners.
        /// </summary>
        public const string ApplyOffset = "ApplyOffset";

        private System.Windows.Input.ICommand _applyOffsetCommand;

        public System.Windows.Input.ICommand ApplyOffsetCommand 
        { 
            get => _applyOffsetCommand; 
            private set 
            { 
                if( Equals( _applyOffsetCommand, value ) ) return; 
                _applyOffsetCommand = value; 
                OnPropertyChanged( PropertyNames.ApplyOffsetCommand ); 
            } 
        }

        /// <summary>
        /// Creates fresh vectors but no matrices, and no UpdateCoordinates call links the two forms
        /// until the first edit.
        /// </summary>
        public VMEditCoordinates()
        {
            UseScreenCoordinates = true;
            OrthoCoordinates = new CMVector();
            FracCoordinates = new CMVector();
            PlotCentre = new CMVector();
            OrthoDelta = new CMVector();
            FracDelta = new CMVector();
            // The command carries no offset, so a listener reacting to ApplyOffset must read the
            // delta values itself.
            ApplyOffsetCommand = new DelegateCommand( () => { VelriRia.WindowsUtil.CloseOpenPopups(); RaisePropertyChanged( ApplyOffset ); } );
        }

        /// <summary>
        /// Treats the active mode's position and delta as the source and overwrites the other
        /// mode's pair through their setters, which notify X/Y/Z and DeltaX/Y/Z again.
        /// EditCoordinates is raised in either branch only after both vectors are rewritten.
        /// </summary>
        private void UpdateCoordinates()
        {
            if (UseScreenCoordinates)
            {
                FracCoordinates = CMVectorMath.MultiplyMatrix(OrthoCoordinates, InvOriMat);
                FracDelta = CMVectorMath.MultiplyMatrix(OrthoDelta, InvOriMat);
                RaisePropertyChanged(EditCoordinates);
            }
            else
            {
                OrthoCoordinates = CMVectorMath.MultiplyMatrix(FracCoordinates, OriMat);
                OrthoDelta = CMVectorMath.MultiplyMatrix(FracDelta, OriMat);
                RaisePropertyChanged(EditCoordinates);
            }
        }
    }
}
