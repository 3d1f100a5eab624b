/*
 * Offers three commands that each pass a fixed pair of vectors to the callback supplied at
 * construction. X sends (1,0,0) and (0,1,0), Y sends (0,1,0) and (0,0,1), and Z sends (0,0,1) and
 * (0,1,0).
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
public class VMVibrationsViewDirection
{
// Properties
public ICommand SetViewDirectionXCommand { get; private set; }
public ICommand SetViewDirectionYCommand { get; private set; }
public ICommand SetViewDirectionZCommand { get; private set; }

// Input data
public CMStructure Structure { get; set; }
// Private data
Action<CMVector,CMVector> SetViewDirection;

public VMVibrationsViewDirection(Action<CMVector,CMVector> setViewDirection)
{
	SetViewDirection = setViewDirection;
	// The lambdas read the SetViewDirection field when executed and build new vectors each time.
	SetViewDirectionXCommand = new DelegateCommand(() => SetViewDirection(new CMVector(1,0,0), new CMVector(0,1,0)));
	SetViewDirectionYCommand = new DelegateCommand(() => SetViewDirection(new CMVector(0,1,0), new CMVector(0,0,1)));
	SetViewDirectionZCommand = new DelegateCommand(() => SetViewDirection(new CMVector(0,0,1), new CMVector(0,1,0)));
}

}
}
