/*
 * Adds hydrogen sites to under-coordinated sites, copies view, range, styles and per-atom matches
 * from a template structure, and derives porosity, planar packing, atom density and electron
 * density maps for the crystal. Synchronize drives a fixed sequence: plot range, view, site styles
 * and cell frame are copied first, then the atom, bond and polyhedron lists are cleared and
 * regenerated, and only then are the new atoms paired with template atoms by MapAtomsToStructure
 * so their styles can be copied. Porosity and atom density share FilledVolumeInUnitCell, which
 * fills a voxel grid from periodic images of the cell atoms in parallel. Electron density is a
 * Fourier synthesis from computed structure factors, returned through the progress manager rather
 * than as a return value. The voxel results become volumetric datasets with titles made unique
 * against the Datasets list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CMUtils;

namespace AlreDor.Model
{

    /// <summary>
    /// This class models a ZalsaTor crystal structure, a subclass of
    /// <see cref="CMStructure"/>.
    /// </summary>
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
		/// <summary>
		/// Gives each site fewer bonds (CoordNum) than the value DictionaryForAddingHydrogens holds
		/// for its principal element enough hydrogens to reach that value; for example a target of
		/// 4 and CoordNum 1 gives 3 hydrogens. Only the selected sites are treated, or every site
		/// when none is selected. It returns null when nothing is added, otherwise the array of
		/// sites captured just before the hydrogens are added to the crystal.
		/// </summary>
		public override IEnumerable<CMAtomDescriptor> AddHydrogens()
		{
			List<CMSite> selectedSites = SelectedSites().ToList();
			bool someSelected = (selectedSites != null && selectedSites.Count > 0);
			// One entry per site in Sites order, zero for skipped sites, so the second pass can
			// pair counts with sites by position.
			List<int> hydrogensForSiteIndex = new List<int>();
			int totalHydrogensToAdd = 0;
			Dictionary<string, int> primes = DictionaryForAddingHydrogens();
			foreach (CMSite cation in Sites)
			{
				int numHydrogens = 0;
				if (!someSelected || selectedSites.Contains(cation))
				{
					string symbol = cation.PrincipalElementSymbol();
					// Elements missing from the dictionary never get hydrogens.
					if (primes.TryGetValue(symbol, out int numPrime))
					{
						// only add hydrogens if there are less than the given value
						int numBonds = cation.CoordNum;
						if (numBonds < numPrime)
							numHydrogens = numPrime - numBonds;
					}
				}
				hydrogensForSiteIndex.Add(numHydrogens);
				totalHydrogensToAdd += numHydrogens;
			}
			// 2020: if no hydrogens to add, return nil
			if (totalHydrogensToAdd == 0)
			{
				return null;
			}

			// calculate 2D offsets for hydrogens
			double deviation = 1;
			// The offsets are fractional: sqrt(0.5) Å divided by the cell edge, so each is about
			// 0.707 Å along a or b, and a diagonal offset is 1 Å long when a and b are
			// perpendicular.
			double xPlus = Math.Sqrt(0.5 * deviation) / A;
			double yPlus = Math.Sqrt(0.5 * deviation) / B;
			
			// Gets one entry per hydrogen-bearing site, so a symbol can appear many times;
			// duplicates are dropped after sorting at the end.
			List<string> parentSymbols = new List<string>();
			
			// 2020: calculate the site positions in advance
			// hydrogenSites[i] is an array of hydrogen sites added to original site i
			List<List<CMSite>> hydrogenSites = new List<List<CMSite>>(Sites.Count);
			// Labels continue from the current site count: with 10 sites the new hydrogens are
			// named H11, H12 and so on, in creation order across all sites.
			int nSites = Sites.Count;
			int index = 0;
			foreach (CMSite cation in Sites)
			{
				// Make an empty list of hydrogens attached to 'cation'
				// we might or might not add actual hydrogens as yet.
				List<CMSite> hydrogens = new List<CMSite>();
				// Added even for sites without hydrogens, keeping hydrogenSites index-aligned with
				// Sites and with cations below.
				hydrogenSites.Add(hydrogens);

				int numHydrogens = hydrogensForSiteIndex[index++];

				// no Hydrogens to be added for this site, go to the next one
				if (numHydrogens <= 0)
					continue;

				string parentSymbol = cation.PrincipalElementSymbol();
				parentSymbols.Add(parentSymbol);
				
				// Add a Hydrogen to 'hydrogens' for each required hydrogen added to 'cation'
				// (at most four, offset diagonally in the ab plane)
				CMVector vector = new CMVector(-xPlus, yPlus, 0);
				// The four positions are taken in the fixed order (-x,+y), (-x,-y), (+x,-y),
				// (+x,+y) with z unchanged, so a count above four still yields four hydrogens.
				CMSite h = NewSiteInCrystalWithSymbol("H", string.Format(CultureInfo.InvariantCulture, "H{0}", ++nSites),
											   CMVectorMath.Add(cation.FracCoordinates, vector));
				hydrogens.Add(h);
				if (numHydrogens > 1)
				{
					vector = new CMVector(-xPlus, -yPlus, 0);
					h = NewSiteInCrystalWithSymbol("H", string.Format(CultureInfo.InvariantCulture, "H{0}", ++nSites),
												   CMVectorMath.Add(cation.FracCoordinates, vector));
					hydrogens.Add(h);
					if (numHydrogens > 2)
					{
						vector = new CMVector(xPlus, -yPlus, 0);
						h = NewSiteInCrystalWithSymbol("H", string.Format(CultureInfo.InvariantCulture, "H{0}", ++nSites),
													   CMVectorMath.Add(cation.FracCoordinates, vector));
						hydrogens.Add(h);
						if (numHydrogens > 3)
						{
							vector = new CMVector(xPlus, yPlus, 0);
							h = NewSiteInCrystalWithSymbol("H", string.Format(CultureInfo.InvariantCulture, "H{0}", ++nSites),
														   CMVectorMath.Add(cation.FracCoordinates, vector));
							hydrogens.Add(h);
						}
					}
				}
			}
			
			// 2020: add the new hydrogen sites (doing it this once allows all Hydrogen labels to be unique)
			CMSite[] cations = Sites.ToArray();
			// Collects every new hydrogen so AddSitesToCrystal is called once with the whole set.
			var allHydrogens = new List<CMSite>();
			int numStructureSites = cations.Length;
			for (index = 0; index < numStructureSites; index++)
			{
				var hydrogens = hydrogenSites[index];
				int numHydrogens = hydrogens.Count;
				if (numHydrogens > 0)
				{
					allHydrogens.AddRange(hydrogens);
				}
			}
			AddSitesToCrystal(allHydrogens);
			// The lattice is regenerated so that AtomsForSite below can return the atoms generated
			// for the new hydrogen sites.
			GenerateLatticeForCellChanged(true);

			// next, add some bonds from all new Hydrogens to all other Hydrogens and the parent site
			index = 0;
			// Just above the 1 Å offset, so a parent atom bonds to its own hydrogens while atoms
			// of other images lying further away are not bonded.
			double maxDistance = 1.1 * deviation;
			foreach (CMSite siteA in cations)
			{
				List<CMSite> hydrogens = hydrogenSites[index++];
				if (hydrogens.Count == 0)
					continue;
				
				// build a convenient collection of all Hydrogens on the hydrogen-bearing 'siteA'
				// there may be several!
				var listX = new List<CMAtom>();
				foreach (CMSite siteX in hydrogens)
				{
					var sitesX = AtomsForSite(siteX);
					listX.AddRange(sitesX);
				}
					
				// Every atom generated from the parent site is tested against every atom generated
				// from its hydrogens, so bonds are made per pair of images closer than
				// maxDistance.
				var listA = AtomsForSite(siteA);
				foreach (CMAtom atomA in listA)
				{
					foreach (CMAtom atomB in listX)
					{
						var d = CMVectorMath.VectorDistance(atomB.OrthoCoordinates, atomA.OrthoCoordinates);
						if (d < maxDistance)
						{
							AddBond(atomA, atomB);
						}
					}
				}
			}
			UpdateInfo();
			RedimensionPlot();
			PlotCentre = CentreOfGravity();
			// Scale is zeroed after the plot range is redimensioned and the centre moved to the
			// centre of gravity of the grown structure.
			PlotSpecs.Scale = 0;
			ReplotAndUpdatePreview();
			DeselectAll();
			
			// 2020: now we can add any sensible bond spec between 'parentSymbol' and H, as we know what parentSymbol are
			// getting them from an ordering variable is slow, so make a list first, then loop through...
			
			var sortedSymbols = parentSymbols.OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList<string>();
			// The sorted list puts equal symbols next to each other, so comparing with the
			// previous symbol is enough to add one bond specification (0 to 1.1 Å to H) per parent
			// element.
			string lastParentSymbol = null;
			foreach (string parentSymbol in sortedSymbols)
			{
				if (parentSymbol == lastParentSymbol)
				{
					// we've already dealt with this one
					continue;
				}
				lastParentSymbol = parentSymbol;
				AddBondSpecificationFromSymbol(parentSymbol, "H", 0, 1.1);
			}

			// This is the pre-addition snapshot of Sites, not the hydrogen sites.
			return cations;
		}
		
        /// <summary>
        /// Copies display state from templateStructure; the unit cell dimensions of this crystal
        /// are left as they are. Crystal-only steps are skipped when the template is a molecule or
        /// not a CMCrystal, while bond specifications, model options, scale and plot centre are
        /// taken from any structure.
        /// </summary>
        public override void Synchronize(CMStructure templateStructure, bool syncIndividualAtoms, bool syncBonding,
                                double maxSyncDistance)
        {
	        // The flag is always true here, so the range copy and the regeneration below both run.
	        bool syncCell = true;

	        CMCrystal templateCrystal = templateStructure.IsMolecule ? null : templateStructure as CMCrystal;

            // NB: the dimensions of the unit cell are not synchronized;
            // only the plot range (RangeMin & RangeMax) is taken from the template.
            if (syncCell)
            {
                if (templateCrystal != null)
                {
                    RangeMin = templateCrystal.RangeMin.Clone();
                    RangeMax = templateCrystal.RangeMax.Clone();
                }
            }

            if (templateCrystal != null)
            {
                SynchronizeViewDirectionWithCrystal(templateCrystal);
            }

            // Site styles are copied before regeneration, so the style values are already on the
            // sites when the atoms are rebuilt.
            if(templateCrystal != null) SynchronizeSiteStylesWithCrystal(templateCrystal);

            if (syncBonding)
            {
                SynchronizeBondSpecifications(templateStructure);
            }

            SynchronizeModelOptions(templateStructure);

            if (templateCrystal != null)
            {
                CellFrame = (CMUnitCellFrame)templateCrystal.CellFrame.Clone();
            }

            if (syncCell)
            {
                // Atoms, bonds and polyhedra are emptied before Regenerate, which runs after the
                // range, view, site styles and cell frame have been taken from the template.
                SetAtoms(new List<CMAtom>());
                SetBonds(new List<CMBond>());
                SetPolyhedra(new List<CMPolyhedron>());
                // Regenerate the unit cell	
                Regenerate();
            }            
			
			// The preview flag is cleared here; the ReplotAndUpdatePreview call at the end
			// refreshes the preview.
			PreviewImageNeedsUpdate = false;

            PlotSpecs.Scale = templateStructure.PlotSpecs.Scale;

			// Update the plot centre so that it is the centre of gravity of the template crystal

            if (templateCrystal != null)
                PlotCentre = templateCrystal.CentreOfGravity();

            // Matching has to follow Regenerate because it pairs the freshly generated atoms with
            // template atoms; mapped atoms get the template's atom, polyhedron and bond styles.
            if (syncIndividualAtoms)
            {
                // Now colour the new atoms to match the template structure's atom colors
                Dictionary<CMAtom, CMAtom> atomsToTemplateAtoms = MapAtomsToStructure(templateStructure, maxSyncDistance);
                SynchronizeAtomStyles(templateStructure, atomsToTemplateAtoms);
                SynchronizePolyStyles(templateStructure, atomsToTemplateAtoms);
                SynchronizeBondStyles(templateStructure, atomsToTemplateAtoms);
            }
            // Runs after the centre of gravity assignment above, so whatever SynchronizePlotCentre
            // sets is the final centre.
            SynchronizePlotCentre(templateStructure);
            ReplotAndUpdatePreview();
        }
        /// <summary>
        /// Makes the current view direction the same as the view direction of
        /// the provided <paramref name="templateCrystal"/>.
        /// </summary>
        /// <param name="templateCrystal"></param>
        private void SynchronizeViewDirectionWithCrystal(CMCrystal templateCrystal)
        {
            // Both directions are read as lattice vectors, so the view is matched relative to the
            // lattice rather than as Cartesian directions, which would differ when the cells
            // differ.
            CMVector viewDirection = templateCrystal.ViewDirectionAsLatticeVector();

            CMVector verticalDirection = templateCrystal.VerticalDirectionAsLatticeVector();
            SetViewDirectionWithLatticeVector(viewDirection, verticalDirection);
        }

        /// <summary>
        /// Copies colour, radius, visibility and polyhedron, ellipsoid and sphere styles from the
        /// template site with the same label and the same occupancy. A site with no such match gets
        /// only the colour and radius of its principal element from the template's element list,
        /// and keeps its other styles; if no element matches either, it is left unchanged.
        /// </summary>
        private void SynchronizeSiteStylesWithCrystal(CMCrystal templateCrystal)
        {
            List<CMElement> elements = templateCrystal.ArrayOfElements();
            CMSite[] templateSites = templateCrystal.Sites.ToArray();

            // Sort the atoms by label
            Array.Sort(templateSites, CMAtomDescriptor.CompareByLabel);
			
            int length = templateSites.Length;
			
			// 2017: add occupancy tolerance when comparing matching atoms in different structures
			// e.g. K0.25Li0.75
			
            foreach (CMSite site in Sites)
            {
                CMSite matchingTemplateSite = null;
                bool foundIt = false;
                string atomLabel = site.Label;
                
                // A negative index means no template site has this label, so the fallback branch
                // is taken.
                int firstIndex = IndexOfFirstAtomOrSiteWithLabel(atomLabel, templateSites);
                if (firstIndex >= 0)
                {
                    int n = firstIndex; 
                    for (; n < length; n++)
                    {
                        matchingTemplateSite = templateSites[n];
                        // The run of equal labels has ended, so no site with this label matched
                        // the occupancy.
                        if (! matchingTemplateSite.Label.Equals(site.Label))
                        {
                            break;
                        }
                        if (matchingTemplateSite.HasSameOccupancyAsAtom(site))
                        {
                            foundIt = true;
                            break;
                        }
                    }
                }
                if (foundIt)
                {
	                site.Color = matchingTemplateSite.Color.Clone();
	                site.Radius = matchingTemplateSite.Radius;
                    site.Visible = matchingTemplateSite.Visible;
					                   
                    site.PolyStyle = matchingTemplateSite.PolyStyle;
                    site.EllipsoidStyle = matchingTemplateSite.EllipsoidStyle;
                    site.SphereStyle = matchingTemplateSite.SphereStyle;
                    site.PlotEllipsoidAsSphere = matchingTemplateSite.PlotEllipsoidAsSphere;                                      
                }
                else // match not found
                {
                    string parentSymbol = site.PrincipalElementSymbol();
                    // find cannonical colour for this parent symbol
                    foreach (CMElement element in elements)
                    {
                        if (element.Symbol.Equals(parentSymbol))
                        {
	                        site.Color = element.Color.Clone();
                            site.Radius = element.Radius;
							                      
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a map whose keys are atoms of this structure and whose values are template
        /// atoms. For each label present in both structures, each template atom is paired with the
        /// nearest atom of this structure carrying that label and lying strictly closer than
        /// maxSyncDistance. Returns null for a null template; labels found in only one of the
        /// structures contribute nothing.
        /// </summary>
        protected override Dictionary<CMAtom, CMAtom> MapAtomsToStructure(CMStructure templateStructure, double maxSyncDistance)
		{
			if (templateStructure == null)
                return null;

			// 1. Calculate the ortho coordinates for the atoms, using the template's orientation matrix
			CMMatrix oriMat = templateStructure.OriMat;
			Dictionary<CMAtom, CMAtom> atomsToTemplateAtoms = new Dictionary<CMAtom, CMAtom>();
			Dictionary<string, List<CMAtom>> templateAtomsForLabel = templateStructure.MapAtomsToLabels();
			Dictionary<string, List<CMAtom>> atomsForLabel = MapAtomsToLabels();
			
			foreach (string label in templateAtomsForLabel.Keys)
			{
				List<CMAtom> templateAtoms = templateAtomsForLabel[label];
				if (! atomsForLabel.TryGetValue(label, out List<CMAtom> atoms))
                    continue;
				
                int length = atoms.Count();
				TurboAtom[] turboAtoms = new TurboAtom[length];
				for (int n=0; n < length; n++)
				{
					 CMAtom atom = atoms[n];
					 // index records the atom's position in atoms, which is how a match is turned
					 // back into a CMAtom after the sorted index arrays have been searched.
					 turboAtoms[n].index = n;
					 turboAtoms[n].orthoCoordinates = CMMatrixMath.MultiplyVector(oriMat, atom.FracCoordinates);
				}
				
				// Each array lists atom indices sorted by one Cartesian coordinate, giving
				// TurboBoxAtoms three orderings to search when it collects candidates.
				int[] siftIndicesX = new int[length];
				int[] siftIndicesY = new int[length];
				int[] siftIndicesZ = new int[length];
						
				// b) Initialize the default order
				for (int i=0; i < length; i++)
				{
					int index;
					siftIndicesZ[i] = index = i;
					siftIndicesY[i] = index;
					siftIndicesX[i] = index;
				}
				
				// c) sort the array by each criteria
				Array.Sort(siftIndicesX, (index1, index2) => {
								if (turboAtoms[index1].orthoCoordinates.X > turboAtoms[index2].orthoCoordinates.X) return 1;
								if (turboAtoms[index1].orthoCoordinates.X < turboAtoms[index2].orthoCoordinates.X) return -1;
								return 0;
							});

				Array.Sort(siftIndicesY, (index1, index2) => { 
								if (turboAtoms[index1].orthoCoordinates.Y > turboAtoms[index2].orthoCoordinates.Y) return 1;
								if (turboAtoms[index1].orthoCoordinates.Y < turboAtoms[index2].orthoCoordinates.Y) return -1;
								return 0;
							});
				
				Array.Sort(siftIndicesZ, (index1, index2) => { 
								if (turboAtoms[index1].orthoCoordinates.Z > turboAtoms[index2].orthoCoordinates.Z) return 1;
								if (turboAtoms[index1].orthoCoordinates.Z < turboAtoms[index2].orthoCoordinates.Z) return -1;
								return 0;
							});
				
				// d) Figure out an array that will provide for each atom its position
				// I.e. where it is section'ed in each sifting array
				int[] positionInSiftsY = new int[length];
				int[] positionInSiftsZ = new int[length];
				
				// These are inverse permutations: if siftIndicesY is [2, 0, 1] then
				// positionInSiftsY becomes [1, 2, 0], giving each atom its rank along y. Only y
				// and z need this lookup here.
				for (int n = 0; n < length; n++)
				{
					positionInSiftsY[siftIndicesY[n]] = n;
					positionInSiftsZ[siftIndicesZ[n]] = n;
				}
				
				int[] resultsIndices = new int[length];
				foreach (CMAtom atom in templateAtoms)
				{
					CMVector radar = atom.OrthoCoordinates;
					// The numResults indices written to resultsIndices are candidates only; each
					// is checked below by exact squared distance.
					int numResults = TurboBoxAtoms(radar, maxSyncDistance, turboAtoms, siftIndicesX, siftIndicesY, siftIndicesZ,
                                      positionInSiftsY, positionInSiftsZ, length, resultsIndices);
					
					// then iterate the closest positions to the atom passed to the method
					int matchingIndex = -1;
					// Starting at the squared cutoff means only candidates strictly inside
					// maxSyncDistance can match; on a tie the first candidate found is kept
					// because the test is strict.
					double distSquaredMin = maxSyncDistance * maxSyncDistance;
					for (int n = 0; n < numResults; n++)
					{
						int index = resultsIndices[n];
						TurboAtom turboAtom = turboAtoms[index];
						double distSquared = CMVectorMath.VectorDistanceSquared(radar, turboAtom.orthoCoordinates);
						if (distSquared < distSquaredMin)
						{
							distSquaredMin = distSquared;
							matchingIndex = turboAtom.index;
						}
					}
					if (matchingIndex >= 0)
					{
						// atoms holds this structure's atoms, so the key is the local atom; if a
						// later template atom picks the same local atom, it overwrites the earlier
						// pairing.
						var matchingTemplateAtom = atoms[matchingIndex];
						atomsToTemplateAtoms[matchingTemplateAtom] = atom;
					}
				}
			}
			return atomsToTemplateAtoms;
		}

        /// <summary>
        /// After the base call, any atom colour left by it is replaced by a clone of the colour of
        /// the atom's site.
        /// </summary>
        public override void SynchronizeAtomColorsWithDefaults()
        {
            base.SynchronizeAtomColorsWithDefaults();
            foreach (CMAtom atom in Atoms)
            {
                atom.Color = atom.Site.Color.Clone();
            }
        }

        /// <summary>
        /// After the base call, each atom takes its site's radius, replacing any radius the base
        /// left on the atom.
        /// </summary>
        public override void SynchronizeAtomRadiiWithDefaults()
        {
            base.SynchronizeAtomRadiiWithDefaults();
            foreach (CMAtom atom in Atoms)
            {
                atom.Radius = atom.Site.Radius;
            }
        }
        
        /// <summary>
        /// After the base call, each atom receives a clone of its site's colour.
        /// </summary>
        public override void SynchronizeAtomColors(CMStructure templateStructure)
        {
            base.SynchronizeAtomColors(templateStructure);
            foreach (CMAtom atom in Atoms)
            {
                atom.Color = atom.Site.Color.Clone();
            }
        }

        /// <summary>
        /// After the base call, each atom takes its site's radius.
        /// </summary>
        public override void SynchronizeAtomRadii(CMStructure templateStructure)
        {
            base.SynchronizeAtomRadii(templateStructure);
            foreach (CMAtom atom in Atoms)
            {
                atom.Radius = atom.Site.Radius;
            }
        }

        /// <summary>
        /// Gives the rotation that takes the standard orientation, built from the direct metric
        /// tensor, to the current OriMat, as OriMat times the inverse of the standard matrix; when
        /// OriMat equals the standard orientation the result is the identity. The identity in
        /// outMat is overwritten before it is returned.
        /// </summary>
        public override CMMatrix StandardRotationMatrix()
		{
			CMMatrix outMat = CMMatrixMath.Identity();
			CMMatrix crystalStdOriMat = CMMatrixMath.OrientationMatrixWithMetricTensor(new CMMatrix(DirectMetricTensor));
			CMMatrix invMat = CMMatrixMath.Invert(crystalStdOriMat);
			outMat = CMMatrixMath.MultiplyMatrix(OriMat, invMat);
			return outMat;
		}

        public string PrintPlanarPackingFactors()
        {
            return CalculatePlanarPackingFactors();
        }

        /// <summary>
        /// Builds a text report of the largest planar packing factor for each symmetrically
        /// distinct plane with indices up to 3. The planes are listed from the last entry returned
        /// by UniquePlanesForMaxIndex to the first, numbered from 1, with an in-plane tolerance of
        /// 0.1.
        /// </summary>
        private string CalculatePlanarPackingFactors()
        {
            int numPlanes = 0;
            // numPlanes is filled through the ref argument and bounds the loop below.
            List<CMIntVector> planes = UniquePlanesForMaxIndex(3, ref numPlanes);
            string s = "\nPlanar Packing Factors for \" " + Name + "\"\n";
            s += string.Format("Output for the first {0} symmetrically-distinct planes (maximum hkl index: {1})\n", numPlanes, 3);
            int count = 0;
            for (int i = numPlanes - 1; i >= 0; i--)
            {
                CMIntVector hkl = planes[i];
                CMVectorMath.Invert(hkl);
                double packingFactor = PlanarPackingFactorForIndices(planes[i], 0.1);
                s += string.Format("{0,2:F0}. ({1,2:F0} {2,2:F0} {3,2:F0}) {4:F3}\n", ++count, hkl.H, hkl.K, hkl.L, packingFactor);
            }
            return s;
        }

        /// <summary>
        /// Returns the largest fraction of the cell face covered by atom cross-sections in any
        /// atomic layer parallel to the plane, or 0 when the cell cannot be projected onto it. The
        /// work is done on a clone with bond specifications and lattice planes cleared, so this
        /// crystal is left unchanged.
        /// </summary>
        private double PlanarPackingFactorForIndices(CMIntVector indices, double outOfPlaneTolerance)
        {
            // work on a copy whose cell is projected onto the requested plane
            CMCrystal crystal = Clone() as CMCrystal;
            crystal.BondSpecs = null;
            crystal.LatticePlanes = new List<CMLatticePlane>();
            if (!crystal.ProjectCellOntoPlane(indices))
                return 0;

            // After projection the requested plane is the (001) plane of the clone, so its
            // d-spacing turns fractional z differences into Å.
            CMIntVector normal = new CMIntVector(0, 0, 1);
            double dSpacing = crystal.DSpacing(normal.X, normal.Y, normal.Z);
            // The area of the ab face, a·b·sin γ, is the cell area shared by every layer parallel
            // to the plane.
            double cellArea = crystal.A * crystal.B * MathExtension.Sind(crystal.Gamma);
            List<CMAtom> cellAtoms = crystal.GetAtomsInZerothCell();
            // Sorting by descending z lets atoms at nearly the same height be handled together,
            // each layer being summed once when its first atom is reached.
            List<CMAtom> sortedAtoms = cellAtoms.OrderByDescending(a => a.Site.FracCoordinates.Z).ToList();

            double maxPackingFactor = 0;
            // Starting at double.MinValue makes the first atom always begin a layer.
            double lastPlaneZ = double.MinValue;
            foreach (CMAtom atom in sortedAtoms)
            {
                double z = atom.Site.FracCoordinates.Z;
                // This test compares the Å distance between planes with the tolerance, as the
                // in-plane test below does with the same tolerance.
                if (dSpacing * Math.Abs(z - lastPlaneZ) > outOfPlaneTolerance)
                {
                    // a new plane: sum the cross-sections of all atoms lying in it
                    double filledArea = 0;
                    double planeZ = z;
                    lastPlaneZ = planeZ;
                    foreach (CMAtom other in sortedAtoms)
                    {
                        // Each atom is tested at its in-cell z and at z ± 1, so a layer near a
                        // cell face also collects atoms across the boundary: for a layer at 0.99,
                        // an atom at 0.01 is tested as 1.01 and lies 0.02 apart in fractional z.
                        double otherZ = MathExtension.MoveIntoCell(other.Site.FracCoordinates.Z);
                        double distance = dSpacing * Math.Abs(planeZ - otherZ);
                        bool inPlane = false;
                        if (distance < outOfPlaneTolerance)
                        {
                            inPlane = true;
                        }
                        else
                        {
                            distance = dSpacing * Math.Abs(planeZ - (otherZ + 1));
                            if (distance < outOfPlaneTolerance)
                            {
                                inPlane = true;
                            }
                            else
                            {
                                distance = dSpacing * Math.Abs(planeZ - (otherZ - 1));
                                if (distance < outOfPlaneTolerance)
                                    inPlane = true;
                            }
                        }
                        if (inPlane)
                        {
                            double radius = other.Site.Radius;
                            // Each in-plane atom adds the area of a great circle of its site
                            // radius.
                            filledArea += Math.PI * radius * radius;
                        }
                    }
                    double packingFactor = filledArea / cellArea;
                    if (packingFactor > maxPackingFactor)
                        maxPackingFactor = packingFactor;
                }
            }
            return maxPackingFactor;
        }

        public override string PrintPorosity()
        {
            return CalculatePorosity();
        }

		/// <summary>
		/// Reports unit cell volume and filled and void volume, with percentages, per cell. Summed
		/// sphere volumes count shared volume twice when atoms overlap, so in that case the filled
		/// volume comes from voxel sampling with an interval of 0.02 and no visualization or file
		/// output.
		/// </summary>
		private string CalculatePorosity()
		{
            double filledSpace = 0;
            string s = string.Format(CultureInfo.InvariantCulture, "\nPorosity data for \" {0}\"", Name);
            s += Environment.NewLine;
            if (HasOverlappingAtoms())
            {
                // 2020: brute-force approach to fixing overlapping atoms
                filledSpace = FilledVolumeInUnitCell(0.02, false, null, false, false, false, null);
            }
            else
            {
                filledSpace = VolumeOfAtomSpheres();
            }
            double unitCellVolume = Volume;
            double voidSpace = unitCellVolume - filledSpace;
            s += string.Format(CultureInfo.InvariantCulture, "Unit cell volume: {0:F2} Å³", unitCellVolume);
            s += Environment.NewLine;
            s += string.Format(CultureInfo.InvariantCulture, "    Filled space: {0:F2} Å³ ({1:F2}%) per unit cell", filledSpace, 100 * filledSpace / unitCellVolume);
            s += Environment.NewLine;
            s += string.Format(CultureInfo.InvariantCulture, "      Void space: {0:F2} Å³ ({1:F2}%) per unit cell", voidSpace, 100 * voidSpace / unitCellVolume);
            s += Environment.NewLine;
            return s;
		}

        /// <summary>
        /// Runs the voxel fill with fat voxels and visualization on; the returned volume is not
        /// used, and the density appears as a new dataset.
        /// </summary>
        public void VisualizeAtomDensity(
            double samplingIntervalAngstroms, bool treatHiddenSitesAsVoids,
            AlreDor.Services.CMIProgressManager progressManager)
        {
            FilledVolumeInUnitCell(samplingIntervalAngstroms, treatHiddenSitesAsVoids, null, true, false, true, progressManager);
        }

        /// <summary>
        /// Fills a voxel grid over the unit cell from the atoms of the zeroth cell, or only the
        /// visible ones when treatHiddenAtomsAsVoids is set, including periodic images within reach
        /// of the cell. Returns the filled volume in Å³ from the boolean grid; with useFatVoxels
        /// only the double grid is filled, so the return value is 0. The boolean grid is written to
        /// outputURI only when a URI is given and fat voxels are off.
        /// </summary>
        public double FilledVolumeInUnitCell(double samplingIntervalAngstroms, bool treatHiddenAtomsAsVoids, Uri outputURI,
                                             bool visualize, bool showVoids, bool useFatVoxels,
                                             AlreDor.Services.CMIProgressManager progressManager)
        {
            if (useFatVoxels)
                progressManager?.ShowMessage("Preparing to generate atom density...");
            else
                progressManager?.ShowMessage("Preparing to generate porosity map...");

            // largest site radius, with a margin
            double maxRadius = 0;
            foreach (CMSite site in Sites)
            {
                double radius = site.Radius;
                if (radius > maxRadius)
                    maxRadius = radius;
            }
            // The 10% margin on the largest site radius widens the padded bounds below so that
            // atoms whose spheres reach into the cell from neighbouring images are still included.
            maxRadius *= 1.1;

            List<CMAtom> cellAtoms = null;
            if (treatHiddenAtomsAsVoids)
            {
                cellAtoms = VisibleCellAtoms();
            }
            else
            {
                cellAtoms = GetAtomsInZerothCell();
            }

            // bounds of the central cell of a 3 × 3 × 3 block, padded by the largest radius
            CMVector boundsMin = new CMVector(1, 1, 1);
            boundsMin.X -= maxRadius / A;
            boundsMin.Y -= maxRadius / B;
            boundsMin.Z -= maxRadius / C;
            CMVector boundsMax = new CMVector(2, 2, 2);
            boundsMax.X += maxRadius / A;
            boundsMax.Y += maxRadius / B;
            boundsMax.Z += maxRadius / C;

            List<CMAtom> mAtoms = new List<CMAtom>();
            CMMatrix oriMat = OriMat;
            foreach (CMAtom atom in cellAtoms)
            {
                for (int u = 0; u < 3; u++)
                {
                    for (int v = 0; v < 3; v++)
                    {
                        for (int w = 0; w < 3; w++)
                        {
                            CMVector fracCoordinates = new CMVector(atom.FracCoordinates);
                            fracCoordinates.X += u;
                            fracCoordinates.Y += v;
                            fracCoordinates.Z += w;
                            if (fracCoordinates.X < boundsMin.X || fracCoordinates.Y < boundsMin.Y || fracCoordinates.Z < boundsMin.Z)
                                continue;
                            if (fracCoordinates.X > boundsMax.X || fracCoordinates.Y > boundsMax.Y || fracCoordinates.Z > boundsMax.Z)
                                continue;
                            CMAtom atomCopy = (CMAtom)atom.Clone();
                            atomCopy.FracCoordinates = fracCoordinates;
                            atomCopy.OrthoCoordinates = CMMatrixMath.MultiplyVector(oriMat, fracCoordinates);
                            mAtoms.Add(atomCopy);
                        }
                    }
                }
            }

            CMVector samplingInterval = new CMVector(samplingIntervalAngstroms, samplingIntervalAngstroms, samplingIntervalAngstroms);
            CMIntVector numVoxels = CalculateNumVoxels(samplingInterval, 1000);
            CMVector voxelSize = new CMVector();
            // Voxel sizes are fractions of the cell edges, and voxelVolume divides the cell volume
            // evenly, so counting filled voxels gives a volume in Å³.
            voxelSize.X = 1.0 / numVoxels.X;
            voxelSize.Y = 1.0 / numVoxels.Y;
            voxelSize.Z = 1.0 / numVoxels.Z;
            long numTotalVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
            double voxelVolume = Volume / numTotalVoxels;

            bool[] voxels = null;
            double[] fatVoxels = null;
            if (useFatVoxels)
                fatVoxels = new double[numTotalVoxels];
            else
                voxels = new bool[numTotalVoxels];

            if (useFatVoxels)
                progressManager?.ShowMessage("Generating atom density...");
            else
                progressManager?.ShowMessage("Generating porosity map...");

            int numIterations = mAtoms.Count;
            // The atoms are filled in parallel into the shared voxel arrays; when the progress
            // manager reports cancellation, the loop is stopped and the remaining atoms are not
            // filled.
            Parallel.For(0, numIterations, (iAtom, loopState) =>
            {
                bool cancelled = progressManager != null && progressManager.IsCancel();
                if (!cancelled)
                {
                    CMAtom atom = mAtoms[iAtom];
                    FillAtom(atom, voxels, fatVoxels, voxelSize, numVoxels);
                    progressManager?.SetProgress(numIterations);
                }
                else
                {
                    progressManager.Cancel();
                    loopState.Stop();
                }
            });

            int numFilledVoxels = 0;
            // Only the boolean grid is counted; a fat-voxel run leaves voxels null and the count
            // at zero.
            if (voxels != null)
            {
                for (long i = 0; i < numTotalVoxels; i++)
                {
                    if (voxels[i])
                        numFilledVoxels++;
                }
            }

            if (voxels != null && outputURI != null)
            {
                WritePorosityVoxels(voxels, numVoxels, showVoids, outputURI);
            }

            if (visualize)
            {
                progressManager?.ShowMessage("Copying voxel data...");
                if (useFatVoxels)
                    VisualizeAtomisticDensityWithFatVoxels(fatVoxels, numVoxels, progressManager);
                else
                    VisualizePorosityWithVoxels(voxels, numVoxels, showVoids, progressManager);
            }
            return numFilledVoxels * voxelVolume;
        }

        /// <summary>
        /// 2017: Decide if two atoms share any overlapping volume. Note that
        /// we should consider only the atoms in the zeroth unit cell.
        /// </summary>
        private bool HasOverlappingAtoms()
        {
            bool overlaps = false;
            List<CMAtom> atoms = GetAtomsInZerothCell();
            int numAtoms = atoms.Count;
            if (numAtoms < 2)
                return false;
            CMVector[] centres = new CMVector[numAtoms];
            double[] radii = new double[numAtoms];
            int index = 0;
            foreach (CMAtom atom in atoms)
            {
                centres[index] = atom.OrthoCoordinates;
                radii[index] = atom.Radius;
                index++;
            }
            for (int i = 0; i < numAtoms - 1; i++)
            {
                for (int j = i + 1; j < numAtoms; j++)
                {
                    if (CMVectorMath.VectorDistance(centres[i], centres[j]) < radii[i] + radii[j])
                    {
                        overlaps = true;
                        break;
                    }
                }
                if (overlaps)
                {
                    break;
                }
            }
            return overlaps;
        }

        /// <summary>
        /// Sums each zeroth-cell atom's own Volume, with no allowance for shared volume, which is
        /// why CalculatePorosity uses this only when HasOverlappingAtoms is false.
        /// </summary>
        private double VolumeOfAtomSpheres()
        {
            double volume = 0;
            List<CMAtom> visibleAtoms = GetAtomsInZerothCell();
            foreach (CMAtom atom in visibleAtoms)
            {
                volume += atom.Volume();
            }
            return volume;
        }

        /// <summary>
        /// Turns the boolean grid into a 0/1 dataset in which the shown class is 1: filled voxels
        /// when showVoids is false, empty voxels when it is true. The threshold from 0.5 to 1.0
        /// then selects the value-1 voxels for the coloured isosurface.
        /// </summary>
        private void VisualizePorosityWithVoxels(bool[] voxels, CMIntVector numVoxels, bool showVoids, AlreDor.Services.CMIProgressManager progressManager)
        {
            int numTotalVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
            if (numTotalVoxels == 0 || voxels == null)
                return;
            double[] datasetValues = new double[numTotalVoxels];
            for (int i = 0; i < numTotalVoxels; i++)
            {
                if (voxels[i])
                {
                    if (showVoids)
                        datasetValues[i] = 0;
                    else
                        datasetValues[i] = 1;
                }
                else
                {
                    if (showVoids)
                        datasetValues[i] = 1;
                    else
                        datasetValues[i] = 0;
                }
            }
            CMRange valueRange = new CMRange(0.0, 1.0);
            CMVolumetricDataset volumetricDataset = new CMVolumetricDataset(datasetValues, numVoxels, valueRange);
            volumetricDataset.VoxelType = CMVolumeVoxelType.kVolumeVoxelTypeByte;
            if (showVoids)
            {
                volumetricDataset.Title = MakeUniqueDatasetTitle("Void Space");
            }
            else
            {
                volumetricDataset.Title = MakeUniqueDatasetTitle("Filled Space");
            }
            CMRange threshold = new CMRange(0.5, 1.0);
            volumetricDataset.Threshold = threshold;
            volumetricDataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor;
            
            progressManager?.ShowMessage("Tiling voxels across plot range...");
            // The unit-cell grid is repeated across RangeMin to RangeMax before the dataset is
            // added to Datasets.
            volumetricDataset.CreateVoxelsInRange(RangeMin, RangeMax);
            Datasets.Add(volumetricDataset);
            
            progressManager?.ShowMessage("Plotting results...");
        }
        /// <summary>
        /// Builds a point-cloud dataset from the double grid, with a value range from 0 to the
        /// largest voxel value found. The lower threshold is the reciprocal of that maximum: a
        /// maximum of 4 gives a threshold from 0.25 to 1.0.
        /// </summary>
        private void VisualizeAtomisticDensityWithFatVoxels(double[] voxels, CMIntVector numVoxels, AlreDor.Services.CMIProgressManager progressManager)
        {
            int numTotalVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
            if (numTotalVoxels == 0 || voxels == null)
                return;
            double maxValue = 0;
            for (int i = 0; i < numTotalVoxels; i++)
            {
                if (voxels[i] > maxValue)
                    maxValue = voxels[i];
            }
            CMRange valueRange = new CMRange(0.0, maxValue);
            CMVolumetricDataset volumetricDataset = new CMVolumetricDataset(voxels, numVoxels, valueRange);
            volumetricDataset.Title = MakeUniqueDatasetTitle("Atomistic Density");
						
            CMRange threshold = new CMRange(1 / maxValue, 1.0);
            volumetricDataset.Threshold = threshold;
            volumetricDataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModePointCloudSize;
			
            progressManager?.ShowMessage("Tiling voxels across plot range...");
            volumetricDataset.CreateVoxelsInRange(RangeMin, RangeMax);
            Datasets.Add(volumetricDataset);

            progressManager?.ShowMessage("Plotting results...");
        }
        /// <summary>
        /// The scattering factor record for each element of the crystal, by symbol; the symbols
        /// without a record are listed in missingSymbols, which stays null when all are found.
        /// </summary>
        public Dictionary<string, CMAtomicScatteringFactor> IndexScatteringFactors(List<CMAtomicScatteringFactor> scatteringFactors, out List<string> missingSymbols)
        {
            var factors = new Dictionary<string, CMAtomicScatteringFactor>();
            missingSymbols = null;
            // Symbols come from the occupants of every site, deduplicated with ordinal,
            // case-sensitive equality, while each lookup ignores case and takes the first matching
            // record. A null scatteringFactors list puts every symbol in missingSymbols.
            foreach (string symbol in Sites.SelectMany(site => site.Occupants).Select(occupant => occupant.Symbol).Distinct())
            {
                var factor = scatteringFactors?.FirstOrDefault(f => string.Equals(f.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
                if (factor != null)
                {
                    factors[symbol] = factor;
                }
                else
                {
                    if (missingSymbols == null) missingSymbols = new List<string>();
                    missingSymbols.Add(symbol);
                }
            }
            return factors;
        }

        // f(s) = a1 exp(-b1 s²) + ... + a4 exp(-b4 s²) + c, with s = sin(theta)/lambda and the
        // coefficients held as F1..F9 = a1, b1, a2, b2, a3, b3, a4, b4, c (B is the neutron
        // scattering length, which the distance explorer reads)
        private static double ScatteringFactorAt(CMAtomicScatteringFactor factor, double sSquared)
        {
            // sSquared is s², not s; at s² = 0 every exponential is 1 and the result is a1 + a2 +
            // a3 + a4 + c, the value used for F000.
            return factor.F1 * Math.Exp(-factor.F2 * sSquared) + factor.F3 * Math.Exp(-factor.F4 * sSquared)
                 + factor.F5 * Math.Exp(-factor.F6 * sSquared) + factor.F7 * Math.Exp(-factor.F8 * sSquared) + factor.F9;
        }

        /// <summary>
        /// The electron density across the unit cell, sampled every voxelSize Angstroms, as the
        /// Fourier sum of the structure factors of every reflection down to a d-spacing of
        /// resolution. The atoms are those of the whole cell when useSymmetry is set, otherwise the
        /// sites alone; each scatters by its occupancy. The result (an ElectronDensityResult) is
        /// handed back through the progress manager.
        /// </summary>
        public void ElectronDensityInUnitCell(double voxelSize, double resolution, bool useSymmetry, Dictionary<string, CMAtomicScatteringFactor> scatteringFactors,
                                              AlreDor.Services.CMIProgressManager progressManager)
        {
            progressManager?.ShowMessage("Generating structure factors...");
            // each scatterer as its fractional position and its occupants (an atom's are its site's)
            var scatterers = useSymmetry
                ? GetAtomsInZerothCell().Select(atom => Tuple.Create(atom.FracCoordinates, atom.OccupantsForAtomOrSite())).ToList()
                : Sites.Select(site => Tuple.Create(site.FracCoordinates, site.Occupants)).ToList();

            // Reflections are kept only while d* is at most 1/resolution: a resolution of 0.8 Å
            // gives d* up to 1.25 Å⁻¹. NumReciprocalLatticePointsInRadius supplies the index
            // bounds for the box searched below.
            double dStarMax = 1.0 / resolution;
            NumReciprocalLatticePointsInRadius(dStarMax, out int hMax, out int kMax, out int lMax);
            var reflexions = new List<CMReflexion>();
            // F000 is summed separately because the loop skips h = k = l = 0; occupants without a
            // scattering factor are left out here and in every reflection.
            double fZero = 0.0;
            foreach (var scatterer in scatterers)
                foreach (var occupant in scatterer.Item2)
                    if (scatteringFactors.TryGetValue(occupant.Symbol, out var factor)) fZero += occupant.Occupancy * ScatteringFactorAt(factor, 0.0);
            for (int h = -hMax; h <= hMax; h++)
            {
                for (int k = -kMax; k <= kMax; k++)
                {
                    for (int l = -lMax; l <= lMax; l++)
                    {
                        if (h == 0 && k == 0 && l == 0) continue;
                        double dStar = ReciprocalDSpacing(h, k, l);
                        if (dStar > dStarMax) continue;
                        double sSquared = 0.25 * dStar * dStar;
                        var reflexion = new CMReflexion { H = h, K = k, L = l, DSpacing = 1.0 / dStar };
                        foreach (var scatterer in scatterers)
                        {
                            // The phase 2π(hx + ky + lz) is shared by all occupants of a
                            // scatterer, and each contributes f·cos and f·sin to the real and
                            // imaginary parts.
                            double phase = 2.0 * Math.PI * (h * scatterer.Item1.X + k * scatterer.Item1.Y + l * scatterer.Item1.Z);
                            foreach (var occupant in scatterer.Item2)
                            {
                                if (!scatteringFactors.TryGetValue(occupant.Symbol, out var factor)) continue;
                                double f = occupant.Occupancy * ScatteringFactorAt(factor, sSquared);
                                reflexion.FReal += f * Math.Cos(phase);
                                reflexion.FImag += f * Math.Sin(phase);
                            }
                        }
                        reflexions.Add(reflexion);
                    }
                }
            }

            progressManager?.ShowMessage("Generating electron density...");
            // The grid is derived from the requested spacing with 250 passed as the limit, and its
            // points are laid over fractional coordinates 0 to 1.
            CMIntVector numVoxels = CalculateNumVoxels(new CMVector(voxelSize, voxelSize, voxelSize), 250);
            int numTotalVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
            double[] density = new double[numTotalVoxels];
            double volume = Volume;
            // Progress is reported about once per hundredth of the voxels: with 1,000,000 voxels
            // every 10,000th voxel reports.
            int factorProgress = Math.Max(1, numTotalVoxels / 100);
            // rho(r) = (F000 + sum over hkl of Re(F(hkl) exp(-2 pi i h.r))) / V
            ParallelLoopResult loop = Parallel.For(0, numTotalVoxels, (iVoxel, loopState) =>
            {
                if (progressManager != null && progressManager.IsCancel())
                {
                    progressManager.Cancel();
                    loopState.Stop();
                    return;
                }
                CMVector point = CMVolumetricDataset.PointForVoxelNumber(iVoxel, numVoxels, new CMVector(), new CMVector(1d, 1d, 1d));
                double sum = fZero;
                foreach (var reflexion in reflexions)
                {
                    double phase = 2.0 * Math.PI * (reflexion.H * point.X + reflexion.K * point.Y + reflexion.L * point.Z);
                    // Re(F·exp(−iφ)) is FReal·cos φ + FImag·sin φ; both hkl and −h−k−l are in the
                    // list, so each Friedel pair is summed.
                    sum += reflexion.FReal * Math.Cos(phase) + reflexion.FImag * Math.Sin(phase);
                }
                density[iVoxel] = sum / volume;
                if (iVoxel % factorProgress == 0) progressManager?.SetProgress(100);
            });
            // A cancelled loop is not complete, so no result is set and nothing is logged.
            if (!loop.IsCompleted) return;

            AlreDor.Utils.WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Electron density from {0} reflexions to d = {1:F3} Å on {2} x {3} x {4} points", reflexions.Count, resolution, numVoxels.X, numVoxels.Y, numVoxels.Z);
            // The density array and grid shape are delivered through SetResult; callers receive
            // them from the progress manager.
            progressManager?.SetResult(new ElectronDensityResult
            {
                NumVoxels = numVoxels,
                NumVoxelsXYZ = numTotalVoxels,
                NumReflexions = reflexions.Count,
                DMin = resolution,
                VoxelsPtr = density
            });
        }

        /// <summary>
        /// Adds the electron density map as a dataset, tiled across the plot range.
        /// </summary>
        public void VisualizeElectronDensityWithVoxels(double[] voxels, CMIntVector numVoxels)
        {
            int numTotalVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
            if (numTotalVoxels == 0 || voxels == null)
                return;
            CMRange valueRange = new CMRange(voxels.Min(), voxels.Max());
            CMVolumetricDataset volumetricDataset = new CMVolumetricDataset(voxels, numVoxels, valueRange);
            volumetricDataset.Title = MakeUniqueDatasetTitle("Electron Density");
            volumetricDataset.Threshold = new CMRange(0.5, 1.0);
            volumetricDataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor;
            volumetricDataset.CreateVoxelsInRange(RangeMin, RangeMax);
            Datasets.Add(volumetricDataset);
        }

        /// <summary>
        /// Appends the number of existing datasets whose title starts with the given title: with
        /// "Void Space" present the result is "Void Space1", and with both "Void Space" and "Void
        /// Space1" present it is "Void Space2".
        /// </summary>
        private string MakeUniqueDatasetTitle(string title)
        {
            int numFound = 0;
            foreach (CMVolumetricDataset dataset in Datasets)
            {
                if (dataset.Title.StartsWith(title))
                {
                    numFound++;
                }
            }
            if (numFound > 0)
            {
                title += string.Format("{0}", numFound);
            }
            return title;
        }
    }
}
