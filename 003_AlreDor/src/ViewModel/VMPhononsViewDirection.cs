/*
 * Ten commands, each bound to a fixed call of the view-direction callback supplied by the owner.
 * Each call passes a direction vector, a second vector and a flag. The flag is true only for the
 * three Star commands, which pass the same vectors as A, B and C. The vectors are raw integer
 * components and are not normalised, so [110] arrives as (1,1,0), of length √2. The class holds no
 * state besides the callback and the commands.
 */
using System;
using AlreDor.Model;
using CMUtils;
using Prism.Commands;
using Prism.Mvvm;

namespace AlreDor.ViewModel
{
    public class VMPhononsViewDirection
    {

        /// <summary>
        /// Given at construction and never null-checked here, so a null callback fails only when a
        /// command executes.
        /// </summary>
        Action<CMVector, CMVector, bool> SetViewDirection;

        public System.Windows.Input.ICommand SetViewDirectionACommand { get; private set;}
        public System.Windows.Input.ICommand SetViewDirectionBCommand { get; private set;}
        public System.Windows.Input.ICommand SetViewDirectionCCommand { get; private set;}

        public System.Windows.Input.ICommand SetViewDirection111Command { get; private set;}
        public System.Windows.Input.ICommand SetViewDirection110Command { get; private set;}
        public System.Windows.Input.ICommand SetViewDirection101Command { get; private set;}
        public System.Windows.Input.ICommand SetViewDirection011Command { get; private set;}
        public System.Windows.Input.ICommand SetViewDirectionAStarCommand { get; private set;}
        public System.Windows.Input.ICommand SetViewDirectionBStarCommand { get; private set;}
        public System.Windows.Input.ICommand SetViewDirectionCStarCommand { get; private set;}


        /// <summary>
        /// Creates each command once; all of them call the same callback and differ only in their
        /// arguments.
        /// </summary>
        public VMPhononsViewDirection(Action<CMVector, CMVector, bool> setViewDirection)
        {
            this.SetViewDirection = setViewDirection;

            SetViewDirectionACommand = new DelegateCommand(OnSetViewDirectionA);
            SetViewDirectionBCommand = new DelegateCommand(OnSetViewDirectionB);
            SetViewDirectionCCommand = new DelegateCommand(OnSetViewDirectionC);
            SetViewDirectionAStarCommand = new DelegateCommand(OnSetViewDirectionAStar);
            SetViewDirectionBStarCommand = new DelegateCommand(OnSetViewDirectionBStar);
            SetViewDirectionCStarCommand = new DelegateCommand(OnSetViewDirectionCStar);
            SetViewDirection111Command = new DelegateCommand(OnSetViewDirection111);
            SetViewDirection110Command = new DelegateCommand(OnSetViewDirection110);
            SetViewDirection101Command = new DelegateCommand(OnSetViewDirection101);
            SetViewDirection011Command = new DelegateCommand(OnSetViewDirection011);
        }

        private void OnSetViewDirectionA()
        {
            // Along x with z as the second vector. B does the same along y.
            SetViewDirection.Invoke(new CMVector(1.0, 0.0, 0.0), new CMVector(0.0, 0.0, 1.0), false);
        }

        private void OnSetViewDirectionB()
        {
            SetViewDirection.Invoke(new CMVector(0.0, 1.0, 0.0), new CMVector(0.0, 0.0, 1.0), false);
        }

        private void OnSetViewDirectionC()
        {
            // The second vector (0,0,1) used by A and B would be parallel to this direction, so
            // (0,-1,0) is used instead.
            SetViewDirection.Invoke(new CMVector(0.0, 0.0, 1.0), new CMVector(0.0, -1.0, 0.0), false);
        }
        private void OnSetViewDirection110()
        {
            // The second vector is perpendicular here: (1,1,0)·(0,0,1)=0. The same holds for [101]
            // with (0,1,0) and for [011] with (1,0,0).
            SetViewDirection.Invoke(new CMVector(1.0, 1.0, 0.0), new CMVector(0.0, 0.0, 1.0), false);
        }
        private void OnSetViewDirection101()
        {
            SetViewDirection.Invoke(new CMVector(1.0,0.0, 1.0), new CMVector(0.0, 1.0, 0.0), false);
        }

        private void OnSetViewDirection011()
        {
            SetViewDirection.Invoke(new CMVector(0.0, 1.0, 1.0), new CMVector(1.0, 0.0, 0.0), false);
        }


        private void OnSetViewDirection111()
        {
            // Unlike the other cases, (0,1,0) is not perpendicular to the direction:
            // (1,1,1)·(0,1,0)=1.
            SetViewDirection.Invoke(new CMVector(1.0, 1.0, 1.0), new CMVector(0.0, 1.0, 0.0), false);
        }

        private void OnSetViewDirectionAStar()
        {
            // Same vectors as OnSetViewDirectionA; only the flag differs.
            SetViewDirection.Invoke(new CMVector(1.0, 0.0, 0.0), new CMVector(0.0, 0.0, 1.0), true);
        }

        private void OnSetViewDirectionBStar()
        {
            SetViewDirection.Invoke(new CMVector(0.0, 1.0, 0.0), new CMVector(0.0, 0.0, 1.0), true);
        }

        private void OnSetViewDirectionCStar()
        {
            SetViewDirection.Invoke(new CMVector(0.0, 0.0, 1.0), new CMVector(0.0, -1.0, 0.0), true);
        }
    }
}
