using System;
using System.Collections.Generic;
using CMUtils;
using System.Collections.ObjectModel;
using System.Linq;
using CMUtils.Internal;
using System.Collections;
using System.Xml.Serialization;

namespace AlreDor.Model
{
	//----------------------------------------------------------------------
	// class CMCrystal is the model class of ZalsaTor's "Solid" (crystal) style
	//----------------------------------------------------------------------
	public partial class CMCrystal : CMStructure, CMIRedBlueStereo
	{
		private void RandomDisorderSupercell()
		{
			//This reconstructs the unit cell with the site occupants shuffled randomly (if there's disorder)

			if (!HasDisorder())
				return;

			Random randomNumber = new Random();

			foreach (CMSite site in Sites)
			{
				if (!site.HasDisorder())
					continue;

				// Roulette selection: cumulative occupancies split [0,1); a site with Fe 0.6 and
				// Ni 0.3 gives Fe below 0.6, Ni below 0.9, and a vacancy from 0.9 up.
				double randomValue = randomNumber.NextDouble();  //generates a random value between 0 and 1

				CMSiteOccupant chosenOccupant = null;
				double countOfOccupants = 0.0;
				foreach (CMSiteOccupant occupant in site.Occupants)
				{
					countOfOccupants += occupant.Occupancy;
					if (randomValue < countOfOccupants)
					{
						// The occupant is cloned so that setting full occupancy does not change
						// the shared occupant object.
						chosenOccupant = (CMSiteOccupant)occupant.Clone();
						chosenOccupant.Occupancy = 1.0;
						break;
					}
				}

				//If the random number is greater than the total occupancy of this site, it means there's a vacancy.
				//There may be some unhandled floating point rounding bugs here, but too bad!
				//If it's a vacancy, we create an artificial "Vc" occupant, hide the site and give it the hollow vacancy sphere style
				if (chosenOccupant == null)
				{
					// A value at or above the total occupancy selects a vacancy; the site is
					// hidden so the range pass keeps its atoms invisible.
					chosenOccupant = new CMSiteOccupant("Vc", 0.0);
					site.Visible = false;
					site.SphereStyle = CMSphereStyle.kSphereStyleHollowVacancy;
				}

				site.Occupants.Clear();
				site.Occupants.Add(chosenOccupant);
				site.ResetColorAndRadius();
			}

			// Generate clears and rebuilds the atoms, so the shuffled occupants appear in the
			// model.
			Generate();
		}

		//Works out the count of the least populated site occupant, for displaying disorder using Monte Carlo method.
		//For huge counts, using actual counts would be too low, so we normalize them.
		public double CountOfLeastPopulatedSiteOccupant()
		{
			// Starts at UInt32.MaxValue, so a crystal with no sites returns that value.
			double countOfLeastPopulatedSiteOccupant = UInt32.MaxValue;

			foreach (CMSite site in Sites)
			{
				// The normalization factor starts again at each site.
				double normalizationFactor = 0.0; //sum of occupancy fractions across all occupants of this site
				//factor is the occupancy of the least populated occupant at this site
				double occupancyFactorForLeastPopulatedOccupant = 1.0;

				foreach (CMSiteOccupant occupant in site.Occupants)
				{
					//ignore occupants with very low (essentially zero) occupancy
					if (occupant.Occupancy < kMinOccupancyForVisualizingDisorder)
						continue;

					//find least populated occupant for this site
					if (occupant.Occupancy < occupancyFactorForLeastPopulatedOccupant)
						occupancyFactorForLeastPopulatedOccupant = occupant.Occupancy;

					//accumulate occupancy factors to get normalization factor
					normalizationFactor += occupant.Occupancy;
				}

				//if remaining occupancy is vacany, add its factor to accumulation
				if (site.TotalOccupancy < 1.0)
				{
					double vacancyFactor = 1.0 - site.TotalOccupancy;
					if (vacancyFactor >= kMinOccupancyForVisualizingDisorder)
					{
						// A vacancy counts as an occupant, so a site with total occupancy 0.8 has
						// a vacancy share of 0.2 that can be the least populated.
						if (vacancyFactor < occupancyFactorForLeastPopulatedOccupant)
							occupancyFactorForLeastPopulatedOccupant = vacancyFactor;

						normalizationFactor += vacancyFactor;
					}
				}

				//multiply numberInCell by factor to get count of least poulated occupant in this site
				double countOfLeastPopulatedOccupantInSite = site.NumInCell * occupancyFactorForLeastPopulatedOccupant / normalizationFactor;

				//keep track of the least populated occupant count among all sites
				if (countOfLeastPopulatedOccupantInSite < countOfLeastPopulatedSiteOccupant)
					countOfLeastPopulatedSiteOccupant = countOfLeastPopulatedOccupantInSite;
			}

			return countOfLeastPopulatedSiteOccupant;
		}


		//==================== Properties - CMCrystal ====================

		// fractional tolerance for two positions to count as one
		private const double kMinDeltaX = 1.0e-3;
		// occupancies (and distances in Angstroms) below this are treated as zero
		private const double kMinOccupancyForVisualizingDisorder = 0.01;
		// fractional tolerance for matching an atom to its site or symmetry image
		private const double MinMarchRValue = 1.0e-3;
		// number of trial steps when searching site constraints; also the width of a one-digit column
		private const int kCavitySearchResamplingFactor = 10;

		private List<CMSite> _Sites;
		private List<CMAtom> AtomsInZerothUnitCell;

		public override bool IsMolecule
		{
			get { return false; }
		}

		public override int Ranking
		{
			get { return 1; }
		}

		//unit cell dimensions and angles
		public override double A { get; set; }
		public override double B { get; set; }
		public override double C { get; set; }
		public override double Alpha { get; set; }
		public override double Beta { get; set; }
		public override double Gamma { get; set; }

		//standard uncertainties of the cell dimensions and angles
		public double SigmaA { get; set; }
		public double SigmaB { get; set; }
		public double SigmaC { get; set; }
		public double SigmaAlpha { get; set; }
		public double SigmaBeta { get; set; }
		public double SigmaGamma { get; set; }

		//reciprocal cell dimensions and angles
		public double AStar { get; set; }
		public double BStar { get; set; }
		public double CStar { get; set; }
		public double AlphaStar { get; set; }
		public double BetaStar { get; set; }
		public double GammaStar { get; set; }

		// a sphere of radius r reaches r * a* along a in fractions, so the factor over r / a is a * a*
		public override CMVector RangeExtensionFactors() => new CMVector(A * AStar, B * BStar, C * CStar);

		public bool HasErrors { get; set; }
		public string SpaceGroupSymbol { get; set; }
		public char LatticeType { get; set; }
		public int OriginChoice { get; set; }
		public CMVector OriginShift { get; set; }
		public List<CMSymmetryOperator> Geps { get; set; }

		public double Density
		{
			get { return CalculateDensity(); }
		}

		public override double Volume
		{
			// Cell volume as a*b*sin(gamma)/c*; this relies on CStar being current, which
			// CalculateReciprocalCell sets during generation.
			get { return A * B * Math.Sin(MathExtension.DegreesToRadians(Gamma)) / CStar; }
		}

		public bool IsCentroSymmetric { get; set; }
		public bool HasInversionOperator { get; set; }
		public int NumAtomsInCell { get; set; }

		public override ReadOnlyCollection<CMSite> Sites
		{
			get { return _Sites.AsReadOnly(); }
		}

		public CMMatrix ReciprocalMetricTensor { get; set; }
		public override CMMatrix DirectMetricTensor { get; set; }
		public bool UseEllipsoids { get; set; }
		public override CMVector RangeMin { get; set; }
		public override CMVector RangeMax { get; set; }
		// the range the atoms were last generated for, so that only new cells need generating
		public CMVector PrevRangeMin { get; set; }
		public CMVector PrevRangeMax { get; set; }
		public List<CMLatticePlane> LatticePlanes { get; set; }
		public CMUnitCellFrame CellFrame { get; set; }

		public bool UnitCellVisible
		{
			get { return CellFrame != null ? CellFrame.Show : false; }
		}

		public int CrystalSystem
		{
			get { return CalculateCrystalSystem(); }
		}

		public CMVector DispersionCurvesStartVec { get; set; }
		public CMVector DispersionCurvesEndVec { get; set; }
		public List<List<CMCrystalVibration>> DispersionCurves { get; set; }
		public List<CMVector> DispersionCurvesAtomPositions { get; set; }

		private double NormalizationForMarchEquation { get; set; }


		//==================== Methods - Public - Initializing - CMCrystal ====================

		//初期化
		protected CMCrystal() : base()
		{
			Name = "Crystal";
			OriginShift = new CMVector();    //zero vector
			Geps = new List<CMSymmetryOperator>();

			_Sites = new List<CMSite>();

			ReciprocalMetricTensor = new CMMatrix();
			DirectMetricTensor = new CMMatrix();

			//set default cell dimensions and angles
			A = 8.0; B = 9.0; C = 10.0;
			Beta = Gamma = Alpha = 90.0;
			HasErrors = false;
			SigmaA = 0.0;
			SigmaB = 0.0;
			SigmaC = 0.0;
			SigmaAlpha = 0.0;
			SigmaBeta = 0.0;
			SigmaGamma = 0.0;
			
			IsCentroSymmetric = false;
			HasInversionOperator = false;
			OriginChoice = 0;
			LatticeType = 'P';
			SpaceGroupSymbol = "P 1";
			
			LatticePlanes = new List<CMLatticePlane>();

			RangeMin = new CMVector(0.0, 0.0, 0.0);
			RangeMax = new CMVector(1.0, 1.0, 1.0);
			// Both previous limits start at RangeMin, so the first range check treats the old
			// range as a single point.
			PrevRangeMin = RangeMin;
			PrevRangeMax = RangeMin;
			AtomsInZerothUnitCell = null;

			CellFrame = new CMUnitCellFrame();

			DispersionCurvesStartVec = new CMVector(0.0, 0.0, 0.0);
			DispersionCurvesEndVec = new CMVector(0.0, 0.0, 0.5);
			DispersionCurves = null;
		}


		//===================================================================================

		//セットサイト
		public void SetSites(IList<CMSite> sites)
		{
			// A null list leaves the current sites in place; otherwise the list is copied, so
			// later changes by the caller have no effect.
			if (sites != null)
				_Sites = new List<CMSite>(sites);
		}


		//A list of all sites (or more accurately, a list of one ancestor atom for each site)
		//that have at least one atom that is selected or unselected (depending on 'selected' variable)
		private List<CMSite> ArrayOfSitesWithSelection(bool selected)
		{
			List<CMSite> sites = new List<CMSite>();   
			//Array should have selected site as first member - failing that, numSelectedSites == 0
			//However, if an undersirable old file did not have selected site first, then its OK, we can survive
			//just that lsitings for the partial occupancy tooltip may not keep same ordering

			if (Sites == null)
				return sites;

			// Only visible atoms count, so a site whose atoms are all out of range is never
			// reported as selected or unselected.
			foreach (var atom in Atoms) // atom si a CMAtom
			{
				//grab one visible atom for each site
				if (atom.Visible && (atom.Selected == selected))
				{
					if (atom.Site != null)
						sites.Add(atom.Site);
				}
			}

			if (sites.Count > 1)
			{
				//Dedupe list of sites (no duplicate sites)
				//This simple HashSet implementation was suggested by StackOverflow
				return new HashSet<CMSite>(sites).ToList();
			}
			else
			{
				return sites;
			}

		}


		//Duplicate selected sites along a translation vector and convert them to unselected sites=================================
		public override void DuplicateSelection(double deltaX, double deltaY, double deltaZ)
		{
			// Symmetry copies of a shifted site would not be generated, so duplication is limited
			// to P1 structures.
			if (HasP1Symmetry == false)
				return; //only allow for structures with just P1 symmetry - otherwise you'd need to regenerate all symmetry-related sites

			List<CMSite> sitesToDuplicate = SelectedSites().ToList();
			if (sitesToDuplicate.Count == 0)
				return;

			// Atoms are deselected before the copies are added, so after the loop only the new
			// copies are selected.
			DeselectAllAtoms();

			//Calculate translation vector to be applied to all selected sites
			CMMatrix unSheOriMat;
			// The inverse orientation matrix converts the Cartesian shift into a fractional
			// translation for the site coordinates.
			CMMatrixMath.Invert(OriMat, out unSheOriMat);
			CMVector deltaCart = new CMVector(deltaX, deltaY, deltaZ);
			CMVector vectorTranslation = CMMatrixMath.MultiplyVector(unSheOriMat, deltaCart);

			//Make duplicate sites and add them to the list of sites in the crystal
			List<CMSite> sitesForModel = Sites.ToList();
			List<CMAtom> crystalAtoms = Atoms.ToList();

			foreach (CMSite siteToDuplicate in sitesToDuplicate)
			{
				CMSite copySite = (CMSite)siteToDuplicate.Clone(); //make duplicate site

				//translate duplicate site along translation vector
				copySite.FracCoordinates = CMVectorMath.Add(copySite.FracCoordinates, vectorTranslation);

				//add duplicate site to list of sites in the crystal
				sitesForModel.Add(copySite);

				//create the set of corresponding real-space atoms
				List<CMAtom> scratchAtoms = GenerateAtomsInRangeForSite(copySite);

				//add the set of real-space atoms to atoms in the crystal
				crystalAtoms.AddRange(scratchAtoms);

				//select the visible duplicate atoms so they can be detached afterwards
				foreach (CMAtom atom in scratchAtoms)
				{
					if (atom.Visible)
						atom.Selected = true;
				}
			}

			SetSites(sitesForModel);
			SetAtoms(crystalAtoms);
			// The zeroth-cell cache predates the new sites, so it is discarded to make the next
			// generation include them.
			DiscardAtomsInZerothCell();

			if (BondSpecs.Count > 0)
			{
				CalculateCoordinationNumbers();
				GenerateBonds();
				GeneratePolyhedra();

				// Bonds are built first so the selected copies can then be detached from the
				// original structure.
				DetachSelection();
			}

			UpdateInfo();
		}




		//get a list of selected sites, ignoring range visibility
		public IEnumerable<CMSite> SelectedSites()
		{
			return ArrayOfSitesWithSelection(true);
		}


		//get a list of unselected sites
		public IEnumerable<CMSite> UnselectedSites()
		{
			List<CMSite> selSites = SelectedSites().ToList();
			if ((selSites != null) && selSites.Count > 0)
			{
				List<CMSite> unSelSites = new List<CMSite>();
				foreach (CMSite site in Sites)
				{
					var siteIsSelected = false;
					foreach (CMSite selSite in selSites)
					{
						// Reference comparison: a site counts as selected only if it is the same
						// object, not an equal copy.
						if (site == selSite)
						{
							siteIsSelected = true;
							break;
						}
					}
					if (!siteIsSelected)
					{
						unSelSites.Add(site);
					}
				}

				return unSelSites;
			}
			// With nothing selected, every site is returned as read-only.
			return Sites;
		}


		//Select all atoms related by symmetry to the atoms in the selected sites
		public void SelectSymmetryRelatedAtoms()
		{
			IEnumerable<CMSite> selSites = SelectedSites();

			//Define a null site first, so we carry the site forwards if the first atom doesn't have one
			CMSite lastSite = null;
			bool lastSelection = false;
			foreach (CMAtom atom in Atoms)
			{
				if (!atom.Visible)
					continue;

				// Runs of atoms from the same site reuse the last lookup; the Contains test runs
				// again only when the site changes.
				if (atom.Site == lastSite)
				{
					//same site, same result
					atom.Selected = lastSelection;
					continue;
				}

				lastSite = atom.Site;
				if (selSites.Contains(lastSite))
				{
					lastSelection = true;
				}
				else
				{
					lastSelection = false;
				}

				atom.Selected = lastSelection;
			}

			ReplotAndUpdatePreview();
		}


		public override void DeleteSelection()
		{
			DeleteSelectedBonds();
			DeleteSelectedSites();
			DeleteSelectedVectors();
			DeleteSelectedAnnotations();
			UpdateInfo();
		}



		//erase the selected widgets
		private void DeleteSelectedSites()
		{
			DeleteAtomsOrSites(SelectedSites().Cast<CMAtomDescriptor>().ToList());
		}




		//Delete atoms or sites - for crystal based models, a site is the ancestor to all atoms with that site
		//we must preserve all other sites in the structure, and any atoms outside the unit cell
		//that shouldn't be deleted.
		public override void DeleteAtomsOrSites(List<CMAtomDescriptor> doomedSites)
		{
			if (doomedSites == null || doomedSites.Count == 0)
				return;

			//Crude workaround for problem where DeleteAtoms passes in a list of atoms
			//Need to preserve the same visible atoms, minus the ones deleted
			CMSite firstSite = doomedSites.First() as CMSite;
			// Only site lists are handled; a list of plain atoms returns early and nothing is
			// deleted.
			if (firstSite == null)
				return;

			//Record the atoms that are visible, so we can test which still deserve to be visible afterwards
			List<CMAtom> visibleAtoms = new List<CMAtom>();
			foreach (CMAtom foundAtom in Atoms)
			{
				if (foundAtom.Visible)
				{
					//see if the atom is about to be deleted
					bool atomIsDoomed = false;
					foreach (CMSite stSite in doomedSites)
					{
						if (foundAtom.Site == stSite)
						{
							atomIsDoomed = true;
							break;
						}
					}
					if (!atomIsDoomed)
					{
						visibleAtoms.Add(foundAtom);
					}
				}
			}


			List<CMSite> sitesToKeep = Sites.ToList();
			foreach (CMSite site in doomedSites)
			{
				sitesToKeep.Remove(site);
			}
			// If every site would be deleted, nothing is removed, because with no sites nothing
			// could be built.
			if (sitesToKeep.Count == 0)
				return; //keep at least one site, otherwise nothing gets built - and empty sites would be weird

			SetSites(sitesToKeep);

			//Since we're trying to preserve visibile atoms, we don't attempt to algorithmically work out the bonds and polyhedra
			//Since the sites have changed, the bonds and polyhedra should be re-specified
			//To be sure, the user has to go back and redo it.
			VerifyBondSpecifications();

			// Bonds, polyhedra and atoms are cleared so Regenerate rebuilds everything from the
			// remaining sites.
			SetBonds(Bonds.Empty()); //clear list of bonds
			SetPolyhedra(Polyhedra.Empty());
			SetAtoms(Atoms.Empty());  //clear list of atoms

			Regenerate();

			//Make sure that atoms that were visible before are still visible afterwards
			//This can occur if an atom is visible, say in corner of the range, because
			//it falls just outside the opposing faces of the unit cell.
			//That kind of atom can appear too far in either opposing face, but will be outside the builder margin
			//so marked as invisible.
			//This can mean that deletion can make an atom invisible that was previously visible.
			//To correct this, we compare all the atoms by site
			//If, in the new set, an atom with the same site has a roundoff coordinate by fractional coordinate,
			//we assume it's a match and preserve its visibility.
			double matchDelta = MinMarchRValue;
			foreach (CMAtom atomNew in Atoms)
			{
				bool visibilityOverride = false;
				foreach (CMAtom atom0 in visibleAtoms)
				{
					//look for identical atoms
					if (atom0.Site == atomNew.Site)
					{
						//are the fractional cordinates roundoff identical?
						//search should be a little faster if we check the fractional coordinates like this...
						if (Math.Abs(atom0.FracCoordinates.X - atomNew.FracCoordinates.X) > matchDelta)
							continue;
						if (Math.Abs(atom0.FracCoordinates.Y - atomNew.FracCoordinates.Y) > matchDelta)
							continue;
						if (Math.Abs(atom0.FracCoordinates.Z - atomNew.FracCoordinates.Z) > matchDelta)
							continue;


						//wow, it's a match!
						visibilityOverride = true;
						break;
					}
				}

				//we have to set the visibility AFTER the loop, because these atoms were in the same array and we can't change that while iterating over that array
				atomNew.Visible = visibilityOverride;
			}


			PlotCentre = CentreOfGravity();

			RegenerateLatticePlanes();

			RedimensionPlot();
			RequestNewSurface();

			ReplotAndUpdatePreview();
		}


		//Select bonds that are symmetry related to the selected bonds (by local geometry in crystals)
		public void SelectSymmetryRelatedBonds()
		{

			// The bonds are copied first because the selection grows while the loop runs.
			List<CMBond> selectedBonds = SelectedBonds.ToList();

			foreach (CMBond bond in selectedBonds)
			{
				SelectBondsRelatedBySymmetryToBond(bond);
			}
		}



		private void SelectBondsRelatedBySymmetryToBond(CMBond targetBond)
		{
			if (targetBond == null)
				return;

			//generate list of points inside the crystal - taking a 3D 'snapshot' of the selected bond
			//Make sure to use fractional coordinates so geometry fits space group symmetry
			List<CMVector> dummyPointsAlongTargetBond = DummyPointsAlongBond(targetBond, 5);

			//for those points, (actually only once) generate all points that are related to it by symmetry
			//if any are inside crystal, we use their delta coordinates (i.e. the distance between the dummy points)
			//to test when found bonds (which are just combinations of atom pairs) are symmetry-related to the targer bond
			List<CMVector> listSymRelPoints = new List<CMVector>();
			foreach (CMVector p in dummyPointsAlongTargetBond)
			{
				foreach (CMSymmetryOperator sgOp in Geps)
				{
					bool isDuplicatePoint = false;
					CMVector symRelPoint = sgOp.TransformVector(p, OriginShift);
					// Each image is wrapped into the unit cell and compared within kMinDeltaX, so
					// images that differ by a lattice translation count only once.
					CMVector spRelPointInUnitCell = CMVectorMath.InsideCell(symRelPoint);
					foreach (CMVector listPt in listSymRelPoints)
					{
						if (CMVectorMath.AreFractionalCoordinatesWithinTolerance(listPt, spRelPointInUnitCell, kMinDeltaX))
						{
							isDuplicatePoint = true;
							break;
						}
					}

					if (!isDuplicatePoint)
					{
						listSymRelPoints.Add(spRelPointInUnitCell);
					}
				}
			}


			//get target bond length - should be same as the length of all symmetry-related bonds
			CMSite targetSite1 = targetBond.Atom1.Site;
			CMSite targetSite2 = targetBond.Atom2.Site;
			double targetBondLen = targetBond.Length();


			//Check all other bonds in the crystal
			foreach (CMBond bond in Bonds)
			{
				if (bond == targetBond)
					continue;

				//shortcut this if the atoms sites aren't even the same
				CMSite checkSite1 = bond.Atom1.Site;
				CMSite checkSite2 = bond.Atom2.Site;
				// A candidate must join the same pair of sites, in either order, and have the
				// target's length within kMinDeltaX.
				if (((checkSite1 == targetSite1) && (checkSite2 == targetSite2))
					   || ((checkSite1 == targetSite2) && (checkSite2 == targetSite1)))
				{
					if (Math.Abs(bond.Length() - targetBondLen) > kMinDeltaX)
						continue;
				}
				else
				{
					continue;
				}


				//Has exactly same number of dummy points after symmetry-relation transform
				dummyPointsAlongTargetBond = DummyPointsAlongBond(bond, 5);

				bool matchPointsOK = true;
				foreach (CMVector p in dummyPointsAlongTargetBond)
				{
					//we ought to do symmettry operations on the points in the checkBond before comparing strict equality,
					//but instead, using the coordinates of two points along the bond enforces the space group rules

					bool closeMatch = false;
					foreach (CMVector cmpPoint in listSymRelPoints)
					{
						// A bond matches only if every one of its sample points lies on a symmetry
						// image of the target's points.
						if (CMVectorMath.AreFractionalCoordinatesWithinTolerance(p, cmpPoint, kMinDeltaX))
						{
							closeMatch = true;
							break;
						}
					}

					if (!closeMatch)
					{
						matchPointsOK = false;
						break;
					}
				}

				if (matchPointsOK == true)
					bond.Selected = true;
			}
		}



		/// <summary>
		/// Create a sample of points along a target bond. These are used to identify symmetry-related bonds
		/// 
		/// This works better with the == test instead of the previous method which attempted to subtract
		/// two points to get a delta and had some very fuzzy bugs - tested on C2/c structure (15).
		/// </summary>
		/// <param name="targetBond"></param>
		/// <param name="numDummyPoints"></param>
		/// <returns></returns>
		private List<CMVector> DummyPointsAlongBond(CMBond targetBond, int numDummyPoints)
		{
			CMVector fracPos1 = targetBond.Atom1.FracCoordinates;
			CMVector fracPos2 = targetBond.Atom2.FracCoordinates;
			List<CMVector> dummyPoints = new List<CMVector>();

			//avoid intermediate points at 0.0 and 1.0
			double fracStep = 1.0 / (numDummyPoints + 1);
			double fracScale = 0.0;

			for (int pointNum = 0; pointNum < numDummyPoints; pointNum++)
			{
				fracScale += fracStep;
				CMVector scf1 = CMVectorMath.CopyWithScale(fracPos1, 1.0 - fracScale);
				CMVector scf2 = CMVectorMath.CopyWithScale(fracPos2, fracScale);
				CMVector intermediatePoint = CMVectorMath.Add(scf1, scf2);
				intermediatePoint = CMVectorMath.InsideCell(intermediatePoint);
				dummyPoints.Add(intermediatePoint);
			}

			return dummyPoints;				
		}





		//==================== Methods - Public - ZalsaTor old classes ====================

		//生成
		public override void Generate()
		{
			GenerateLatticeForCellChanged(true);  //generate atoms and bonds from basic crystal info
		}


		//セル変更ジェネレートラティス
		public void GenerateLatticeForCellChanged(bool cellChanged)	//ZalsaTor Mac classes: (void)GenerateLattice:(BOOL)cellChanged
		{
			CalculateReciprocalCell();
			CalculateMetricTensor();

			if (!String.IsNullOrEmpty(SpaceGroupSymbol))
			{
				GenerateGEPs();
			}
			else if ((Geps != null) && (Geps.Count > 0))   //in case SpaceGroupSymbol is not there
			{
				// The buffer holds CMSpaceGroups.MaxGEPs entries; more operators than that would
				// overflow the index.
				string[] gepList = new string[CMSpaceGroups.MaxGEPs];
				int i = 0;
				foreach (CMSymmetryOperator symOp in Geps)
				{
					gepList[i++] = symOp.ConvertToString(false);
				}
				LatticeType = CMSpaceGroups.LatticeTypeFromGEPs(gepList, i);
			}
			else
			{
				LatticeType = 'P'; //ensure lattice type is set to primitive
			}

			//create flags for liquid crystal rendering
			IsCentroSymmetric = HasCentreOfSymmetry();
			HasInversionOperator = SymmetryIncludesInversion();
			
			if (cellChanged)
			{
				SetBonds(Bonds.Empty());  //clear list of bonds
				SetPolyhedra(Polyhedra.Empty());  //clear list of polyhedra
				SetAtoms(Atoms.Empty());  //clear list of atoms
			}
			CMMatrix originalOrientationMatrix = OriMat;
			// An empty orientation matrix forces a new one even when the cell has not changed.
			bool needsValidOrientation = CMMatrixMath.IsEmpty(originalOrientationMatrix);
			
			
			if (cellChanged | needsValidOrientation)
			{
				// With no valid orientation, the c axis (0,0,1) is used as the vertical.
				CMVector vector100 = needsValidOrientation ? new CMVector(0, 0, 1) : VerticalDirectionAsLatticeVector();
				CMVector origin = ViewDn;

				OriMat = CMMatrixMath.OrientationMatrixWithVertical(DirectMetricTensor, origin, vector100); //generate orientation matrix from current normals
			}

			
			
			
			// Symmetry-related duplicate sites are removed before the atoms are rebuilt, so each
			// position is generated once.
			RemoveSymmetryRelatedSites();
			Regenerate();
			UpdateInfo();
			ReplotAndUpdatePreview();
		}


		//generate the atoms and bonds of the lattice and its images
		public void Regenerate()
		{
			//Regenerate deletes the cell atoms marked in 'AtomsInZerothUnitCell' to avoid any bugs - always regenerate cell atoms.
			DiscardAtomsInZerothCell();
			CalculateCoordinationNumbers();
			GenerateLatticeInRange();
			PlotCentre = CentreOfGravity();

			RegenerateLatticePlanes();

			RedimensionPlot();
			RequestNewSurface();  //request calculation of a minimal surface, if one exists
			UpdateDepthFadingRange();
			ReplotAndUpdatePreview();
		}


		//Regenerate all the lattice planes, e.g. after the range has changed - only move planes if they're at the end of the range  //CMCrystal
		private void RegenerateLatticePlanes()
		{
			if (LatticePlanes != null)
			{
				foreach (CMLatticePlane latticePlane in LatticePlanes)
				{
					double relPos = latticePlane.RelativePosition;
					// Planes at either end of the range follow the new range; planes inside it
					// keep their place and only get new intercepts.
					if ((relPos <= 0.0) || (relPos >= 1.0))
					{
						//only move lattice planes lying at the ends of the range
						latticePlane.MoveToCentreForRangeMin(RangeMin, RangeMax, OriMat);
					}
					else
					{
						//if the plane has been moved, we need to simply recompute the intercepts
						latticePlane.HasMoved = true; //since we have no header for this, we set it empirically
						latticePlane.CalculateIntercepts(OriMat, RangeMin, RangeMax);
					}
				}
			}
		}


		//Redo the atoms by calculating points in a (hopefully) exhaustive range to fill the (potentially weird limits) of the range
		//To speed things up, any existing atoms outside the builder area of the unit cell for the last range are preserved.
		public void GenerateLatticeInRange()
		{
			//rangeNumPlanes === ZalsaTor 8 iMac variables intden:max -> endOfGridPoints
			//rangeMin === ZalsaTor 8 variables int:range -> beginningOfGridPoints

			//We compare the previously used range to the new one. If the new range falls is not exceeding in any direction
			//then there is no need to regenerate hidden atoms, because they all already exist.

			//prevRangeNumPlanes === ZalsaTor 8 variables intem:max

			CMIntVector rangeNumPlanes = new CMIntVector(), beginningOfGridPoints = new CMIntVector();
			CMIntVector endOfGridPoints = new CMIntVector();
			CMIntVector prevRangeNumPlanes = new CMIntVector();
			CMIntVector prevRangeMin = new CMIntVector();
			CMIntVector prevRangeMax = new CMIntVector();

			//Setup initial points and number of planes in each dimesion
			for (int i = 0; i < 3; i++)
			{
				//The range should not be rounded to integer, but round it so we have something to work with
				beginningOfGridPoints[i] = (int)Math.Floor(RangeMin[i]); //canonicalized range minimum
				endOfGridPoints[i] = (int)Math.Floor(RangeMax[i]); //canonicalized range maximum
				// Cells per axis include both ends, e.g. RangeMin 0 and RangeMax 1.0 give floors 0
				// and 1, so 2 planes.
				rangeNumPlanes[i] = 1 + endOfGridPoints[i] - beginningOfGridPoints[i];
			}


			bool needsToRampRange = false;


			//Check if there is a previously used range (in which case we can salvage the atoms outside the range)
			if (Atoms == null || Atoms.Count == 0)
			{
				//This used to test AtomsInZerothUnitCell but we'll use Atoms - should have the same effect
				//if we also ensure that DiscardAtomsInZerothCell is called whenever we clear atoms
				PrevRangeMin = new CMVector(0, 0, 0);
				// A max of -1 below a min of 0 makes every previous-range test fail, so every cell
				// in the new range is built from the zeroth cell.
				PrevRangeMax = new CMVector(-1, -1, -1);

				//If there are no atoms in the zero cell, then we need to set up
				//a new range and regenerate (because there are no atoms left to preserve in the new range)
				needsToRampRange = true;
			}

			//prevBeginningOfGridPoints===ZalsaTor8 iMac intpm:range
			//prevEndOfGridPoints===ZalsaTor8 iMac intpm:max


			//Previous range min and max determine how much we can preserve before we have to regenerate the unit cell
			for (int i = 0; i < 3; i++)
			{
				prevRangeMin[i] = (int)Math.Floor(PrevRangeMin[i]);
				prevRangeMax[i] = (int)Math.Floor(PrevRangeMax[i]);
				prevRangeNumPlanes[i] = 1 + prevRangeMax[i] - prevRangeMin[i];
			}

			//two checks are necessary, in case the new range is bigger than the old in either direction
			if (CMVectorMath.InRange(beginningOfGridPoints, prevRangeMin, prevRangeMax) == true
				   && CMVectorMath.InRange(endOfGridPoints, prevRangeMin, prevRangeMax) == true)
			{
				//old range encloses the new ranges
				needsToRampRange = false;
			}
			else
			{
				//There's a bug in cryatl geenration when going from a big range to a small range which fails to generate at all.
				//This means the preview shows the small atom set, but the rendering engine thinks it has no atoms.
				//Drag down lots of atoms and range zero atoms and you get this.
				//Seems rare but brutal!
				//Now we'll just regenerate from scratch.
				needsToRampRange = true;
			}


			// Capacity estimate from the previous range: NumAtomsInCell times the cell count per
			// axis, e.g. 4 atoms over a 2x1x3 previous range gives 24.
			int numAtomsInZerothCell = NumAtomsInCell * prevRangeNumPlanes.X * prevRangeNumPlanes.Y * prevRangeNumPlanes.Z;
			//It is only safe to preserve outside atoms if the size ranges transform into a consistent set
			bool alwaysSafeToRestoreExistingAtoms = Atoms.Count < numAtomsInZerothCell;
			//That all said, ZalsaTor 9 (and later) only regenerate unit cell for ranges.
			//It still preserves atoms outside the same range, but it didn't have to do a lot of clever checks/balances
			//to make sure it was safe to do so.
			if (alwaysSafeToRestoreExistingAtoms)
			{
				needsToRampRange = true;
			}



			List<CMAtom> atomsToKeep = null;	//if we're preserving any atoms, then we'll record those here
			int origNumberOfAtoms = Atoms != null ? Atoms.Count : 0;

			// On a rebuild the zeroth-cell cache is discarded first, so GetAtomsInZerothCell
			// builds it fresh from the current sites.
			if (needsToRampRange == true)
				DiscardAtomsInZerothCell();

			List<CMAtom> atomsInZerothUnitCell = GetAtomsInZerothCell();

			//The CM prototype 8.1code has a funny way of regenerating atoms by trying to ramp down the size of the range,
			//note that for small ranges this will mean that only a few bonds will be generated for atoms hidden by the range
			//This meant that the packed view was a bit confusing and caused bugs when trying to drop in selected atoms from the
			//unit cell to connect up existing bonds - and dragged atoms ended up at the unit cell itself (an atom space too far!)
			
			//For ZalsaTor 9 we will rebuild the atoms inside the crystal and preserve existing atoms inside the crystal.
			//N.B.
			//"The physical units are lattice constants" in iMac

			int numberOfAtomsInRange = NumAtomsInCell * rangeNumPlanes.X * rangeNumPlanes.Y * rangeNumPlanes.Z;
			
			
			if (needsToRampRange)
			{
				//construct atoms of zeroth cell (default align with one vertex = at origin [0.0 0.0 0.0])
				//step through atom indexes within the range - try creating all the atoms at first - generate atoms here
				List<CMAtom> atomPoolToRampRange = new List<CMAtom>(numberOfAtomsInRange);
				CMIntVector index = new CMIntVector();
				for (index.X = beginningOfGridPoints.X; index.X <= endOfGridPoints.X; index.X++)
				{
					for (index.Y = beginningOfGridPoints.Y; index.Y <= endOfGridPoints.Y; index.Y++)
					{
						for (index.Z = beginningOfGridPoints.Z; index.Z <= endOfGridPoints.Z; index.Z++)
						{
							//omit cell atoms that were already builded
							//N.B. "vec3iPointInside" == vector of integer numbers
							if (!CMVectorMath.InRange(index, prevRangeMin, prevRangeMax))
							{
								//copy cached atoms of zeroth cell
								List<CMAtom> atomArrayToCheckVisibility = CopyAtomsFromUnitCell(atomsInZerothUnitCell, index);
								atomPoolToRampRange.AddRange(atomArrayToCheckVisibility);
							}
							else if (alwaysSafeToRestoreExistingAtoms)
							{
								List<CMAtom> cellAtoms = CopyAtomsFromUnitCell(atomsInZerothUnitCell, index);
								foreach (CMAtom testAtom in cellAtoms)
								{
									//show the cell atoms that are outside the previous range
									if (!CMVectorMath.InRange(testAtom.FracCoordinates, PrevRangeMin, PrevRangeMax))
									{
										atomPoolToRampRange.Add(testAtom);
										testAtom.ShowLabel = testAtom.Site.ShowLabel;
									}
								}
							}
						}
					}
				}

				atomsToKeep = new List<CMAtom>();
				if (Atoms != null)
				{
					//keep atoms if they're inside both the old range and the new range
					foreach (CMAtom an_atom in Atoms)
					{
						CMIntVector vec3iPointInside = new CMIntVector();
						vec3iPointInside.X = (int)Math.Floor(an_atom.FracCoordinates.X);
						vec3iPointInside.Y = (int)Math.Floor(an_atom.FracCoordinates.Y);
						vec3iPointInside.Z = (int)Math.Floor(an_atom.FracCoordinates.Z);

						// An atom is kept only if its integer cell lies in both the old and new
						// grids; the rest are dropped or rebuilt above.
						if (CMVectorMath.InRange(vec3iPointInside, prevRangeMin, prevRangeMax)
							&& CMVectorMath.InRange(vec3iPointInside, beginningOfGridPoints, endOfGridPoints))
						{
							atomsToKeep.Add(an_atom);    //nothing has changed, so keep original
						}
					}
				}

				atomPoolToRampRange.AddRange(atomsToKeep);
				SetAtoms(atomPoolToRampRange);
			}
			else
			{
				//No need to regenerate atoms if the range doesn't change
				//Before, we were ramping atoms down by generating everthing and the deleting it, which is very slow
				if (!((rangeNumPlanes.X >= prevRangeNumPlanes.X) && (rangeNumPlanes.Y >= prevRangeNumPlanes.Y) && (rangeNumPlanes.Z >= prevRangeNumPlanes.Z)))
				{
					//construct atoms of zeroth cell (default align with one vertex = at origin [0.0 0.0 0.0])
					//step through atom indexes within the range - try creating all the atoms at first
					int numAtomsForRange = NumAtomsInCell * rangeNumPlanes.X * rangeNumPlanes.Y * rangeNumPlanes.Z;
					atomsToKeep = new List<CMAtom>(numAtomsForRange);

					// Keep atoms inside the specified range - no need to recreate any of them

					double rangeDelta = 0.9999999999999999;
					CMVector start = new CMVector(beginningOfGridPoints.X, beginningOfGridPoints.Y, beginningOfGridPoints.Z);
					CMVector end = new CMVector(endOfGridPoints.X + rangeDelta, endOfGridPoints.Y + rangeDelta, endOfGridPoints.Z + rangeDelta);

					//Run through atoms
					foreach (CMAtom atom in Atoms)
					{
						CMVector fraction = atom.FracCoordinates;
						if (CMVectorMath.InRange(fraction, start, end))
							atomsToKeep.Add(atom);
					}

					SetAtoms(atomsToKeep);
				}
			}
			
			//Bulk up - build atoms to fit range
			if ((atomsToKeep != null) && (atomsToKeep.Count < origNumberOfAtoms))
				PurgeUnusedBondsAndPolyhedraForRetainedAtoms(atomsToKeep);
			atomsToKeep = null; //only valid till end of this function


			//scan through the atoms and remove any that are outside the plot range
			foreach (CMAtom atom in Atoms)
			{
				CMVector rangeTest = atom.FracCoordinates;
				// Range visibility applies only to atoms of visible sites; atoms of hidden sites,
				// such as vacancies, stay invisible whatever their position.
				if (atom.Site.Visible)
					atom.Visible = CMVectorMath.InRange(rangeTest, RangeMin, RangeMax);
				else
					atom.Visible = false;
			}

			//Rebuild bonds and polyhedra
			if ((BondSpecs != null) && (BondSpecs.Count > 0))
			{
				GenerateBonds();
				GeneratePolyhedra();
			}

			if (Datasets != null)
			{
				foreach (CMVolumetricDataset dataset in Datasets)
				{
					dataset.CreateVoxelsInRange(RangeMin, RangeMax);
				}
			}

			//Cache range - it is checked for new atoms
			CacheRangeLimits();
		}

		//キャッシュレンジリミット
		public void CacheRangeLimits()	//CMCrystal
		{
			PrevRangeMin = RangeMin.Clone();
			PrevRangeMax = RangeMax.Clone();
		}
	}
}
