/*
 * Collects per-structure draw lists of atoms, ellipsoids, labels, vectors and elbow joints, and
 * holds the shader maps, buffer collections and OpenGL handles used to render them. Constructing
 * the manager fills the style-to-shader maps, captures the engine that is busy at that moment, and
 * reserves three transform feedback names and five vertex array names. The Draw methods are called
 * once per item: atoms, ellipsoids and elbows first pass a depth-culling check, then go as cards
 * into a list created on first use for their structure. Atoms and ellipsoids also queue a label
 * card when the atom's ShowLabel is set. ClearDrawLists empties the pending lists, and
 * ClearAllBuffers empties the flat buffer lists.
 */
using AlreDor.Model;
using CMUtils.Internal;
using System.Collections.Generic;


namespace AlreDor.CMGraphics
{
	public partial class CMGraphicsAtomsManager
	{

		private CMGraphicsSphere SpherePrefab = new CMGraphicsSphere();
		private CMGraphicsVector VectorPrefab = new CMGraphicsVector(32);
		/// <summary>
		/// These handles are filled in by the constructor: the three transform feedback names come
		/// from gl.GenTransformFeedbacks and the five VAO names from the engine's GenVertexArrays.
		/// They hold 0 only until the constructor assigns them.
		/// </summary>
		private uint TransformFeedbackObject;
		private uint AtomTransformFeedbackVAO;
		private uint EllipsoidTransformFeedbackVAO;
		private uint ElbowTransformFeedbackVAO;
		private uint VectorTransformFeedbackObject;
		private uint VectorTransformFeedbackVAO;
		private uint LabelTransformFeedbackObject;
		private uint LabelTransformFeedbackVAO;
		/// <summary>
		/// This is the engine that was CMGraphicsEngine.BusyGraphicsEngine when the manager was
		/// built. The vertex array names are requested from it, so the manager stays tied to that
		/// engine even if another one becomes busy later.
		/// </summary>
		private CMGraphicsEngine Creator;

		//These lists contain all the atoms of specific styles, bundled into structures, for all of the structures
		//(these lists are actually dictionaries keyed by structure... in other words there will be one List<>
		//for each structure)
		private Dictionary<CMStructure, List<CMGraphicsAtomCard>> AtomsToDraw = new Dictionary<CMStructure, List<CMGraphicsAtomCard>>();
		private Dictionary<CMStructure, List<CMGraphicsAtomCard>> CurrentAtoms = new Dictionary<CMStructure, List<CMGraphicsAtomCard>>();
		private Dictionary<CMStructure, double> TranslucencyForStructures = new Dictionary<CMStructure, double>();
		/// <summary>
		/// Each buffer kind is held twice, in a flat All list and in a ByStructure dictionary.
		/// ClearAllBuffers empties only the flat lists, so the dictionaries keep their entries.
		/// </summary>
		private List<CMGraphicsAtomBuffers> AllSingleColorAtomBuffers = new List<CMGraphicsAtomBuffers>();
		private Dictionary<CMStructure, CMGraphicsAtomBuffers> SingleColorAtomBuffersByStructure = new Dictionary<CMStructure, CMGraphicsAtomBuffers>();
		private List<CMGraphicsMultiColoredAtomBuffers> AllMultiColorAtomBuffers = new List<CMGraphicsMultiColoredAtomBuffers>();
		private Dictionary<CMStructure, CMGraphicsMultiColoredAtomBuffers> MultiColorAtomBuffersByStructure = new Dictionary<CMStructure, CMGraphicsMultiColoredAtomBuffers>();


		//These lists contain all the elipsoids of specific styles, bundled into structures, for all of the structures
		//(these lists are actually dictionaries keyed by structure... in other words there will be one List<>
		//for each structure)
		private Dictionary<CMStructure, List<CMGraphicsEllipsoidCard>> EllipsoidsToDraw = new Dictionary<CMStructure, List<CMGraphicsEllipsoidCard>>();
		private Dictionary<CMStructure, List<CMGraphicsEllipsoidCard>> CurrentEllipsoids = new Dictionary<CMStructure, List<CMGraphicsEllipsoidCard>>();
		private List<CMGraphicsAtomBuffers> AllEllipsoidBuffers = new List<CMGraphicsAtomBuffers>();
		private Dictionary<CMStructure, CMGraphicsAtomBuffers> EllipsoidBuffersByStructure = new Dictionary<CMStructure, CMGraphicsAtomBuffers>();


		//Labels for the atoms
		private Dictionary<CMStructure, List<CMGraphicsAtomLabelCard>> LabelsToDraw = new Dictionary<CMStructure, List<CMGraphicsAtomLabelCard>>();
		private Dictionary<CMStructure, List<CMGraphicsAtomLabelCard>> CurrentLabels = new Dictionary<CMStructure, List<CMGraphicsAtomLabelCard>>();
		/// <summary>
		/// This is a nested lookup: by structure first, then by sphere style, with one long value
		/// stored per style.
		/// </summary>
		private Dictionary<CMStructure, Dictionary<CMSphereStyle, long>> LabelDrawLists = new Dictionary<CMStructure, Dictionary<CMSphereStyle, long>>();
		private List<CMGraphicsAtomLabelBuffers> AllLabelBuffers = new List<CMGraphicsAtomLabelBuffers>();
		private Dictionary<CMStructure, CMGraphicsAtomLabelBuffers> LabelBuffersByStructure = new Dictionary<CMStructure, CMGraphicsAtomLabelBuffers>();

		private Dictionary<CMStructure, List<CMGraphicsAtomVectorCard>> VectorsToDraw = new Dictionary<CMStructure, List<CMGraphicsAtomVectorCard>>();
		private Dictionary<CMStructure, List<CMGraphicsAtomVectorCard>> CurrentVectors = new Dictionary<CMStructure, List<CMGraphicsAtomVectorCard>>();
		private Dictionary<CMStructure, Dictionary<CMSphereStyle, long>> VectorDrawLists = new Dictionary<CMStructure, Dictionary<CMSphereStyle, long>>();
		private List<CMGraphicsAtomVectorBuffers> AllVectorBuffers = new List<CMGraphicsAtomVectorBuffers>();
		private Dictionary<CMStructure, CMGraphicsAtomVectorBuffers> VectorBuffersByStructure = new Dictionary<CMStructure, CMGraphicsAtomVectorBuffers>();


		/// <summary>
		/// Elbow cards are keyed by atom inside each structure rather than kept in a list. An atom
		/// joined by several bonds therefore gets a single card; DrawElbowJoint decides which bond
		/// that card keeps.
		/// </summary>
		private Dictionary<CMStructure, Dictionary<CMAtom, CMGraphicsElbowJointCard>> ElbowsToDraw = new Dictionary<CMStructure, Dictionary<CMAtom, CMGraphicsElbowJointCard>>();
		private Dictionary<CMStructure, Dictionary<CMAtom, CMGraphicsElbowJointCard>> CurrentElbows = new Dictionary<CMStructure, Dictionary<CMAtom, CMGraphicsElbowJointCard>>();
		private Dictionary<CMStructure, Dictionary<CMSphereStyle, long>> ElbowDrawLists = new Dictionary<CMStructure, Dictionary<CMSphereStyle, long>>();
		private List<CMGraphicsElbowBuffers> AllElbowBuffers = new List<CMGraphicsElbowBuffers>();
		private Dictionary<CMStructure, CMGraphicsElbowBuffers> ElbowBuffersByStructure = new Dictionary<CMStructure, CMGraphicsElbowBuffers>();

		private Dictionary<CMStructure, CMGraphicsLabelFontCard> FontCardsByStructure = new Dictionary<CMStructure, CMGraphicsLabelFontCard>();


		/// <summary>
		/// Both maps are filled once by InitialiseShaderLists during construction. A style that is
		/// not listed there has no entry in these maps.
		/// </summary>
		private Dictionary<CMSphereStyle, CMGraphicsAtomShader> AtomShaders = new Dictionary<CMSphereStyle, CMGraphicsAtomShader>();
		private Dictionary<CMEllipsoidStyle, CMGraphicsEllipsoidShader> EllipsoidShaders = new Dictionary<CMEllipsoidStyle, CMGraphicsEllipsoidShader>();


		private CMGraphicsAtomCardComparer AtomCardComparer = new CMGraphicsAtomCardComparer();
		private CMGraphicsAtomLabelCardComparer AtomLabelCardComparer = new CMGraphicsAtomLabelCardComparer();
		private CMGraphicsAtomVectorCardComparer AtomVectorCardComparer = new CMGraphicsAtomVectorCardComparer();
		private CMGraphicsLabelFontCardComparer LabelFontCardComparer = new CMGraphicsLabelFontCardComparer();
		private CMGraphicsEllipsoidCardComparer EllipsoidCardComperer = new CMGraphicsEllipsoidCardComparer();
		private CMGraphicsElbowJointCardComparer ElbowCardComparer = new CMGraphicsElbowJointCardComparer();

		/// <summary>
		/// This is a nested lookup: by structure first, then by atom, leading to that atom's label
		/// data.
		/// </summary>
		private Dictionary<CMStructure, Dictionary<CMAtom, CMGraphicsLabel>> AtomLabelDataByStructure = new Dictionary<CMStructure, Dictionary<CMAtom, CMGraphicsLabel>>();

		/// <summary>
		/// InitialiseShaderLists runs before Creator is assigned, so building the shader objects
		/// does not depend on the engine field.
		/// </summary>
		public CMGraphicsAtomsManager()
		{
			InitialiseShaderLists();
			Creator = CMGraphicsEngine.BusyGraphicsEngine;
			// The array order decides which handle each field receives: index 0 goes to the atom
			// feedback object, 1 to labels and 2 to vectors.
			uint[] names = new uint[3];
			gl.GenTransformFeedbacks(3, names);
			TransformFeedbackObject = names[0];
			LabelTransformFeedbackObject = names[1];
			VectorTransformFeedbackObject = names[2];
			// Indices 0 to 4 go to the atom, label, vector, ellipsoid and elbow VAOs in that
			// order. Reordering these assignments would swap the handles between the kinds.
			uint[] names2 = new uint[5];
			Creator.GenVertexArrays(5, names2);
			AtomTransformFeedbackVAO = names2[0];
			LabelTransformFeedbackVAO = names2[1];
			VectorTransformFeedbackVAO = names2[2];
			EllipsoidTransformFeedbackVAO = names2[3];
			ElbowTransformFeedbackVAO = names2[4];
		}

		/// <summary>
		/// Maps 26 sphere styles to shader objects, each with its own shader name. It also maps 24
		/// ellipsoid styles to shader objects that are built from only three names. Each assignment
		/// uses the indexer, so a repeated style would replace the earlier entry.
		/// </summary>
		private void InitialiseShaderLists()
		{
			AtomShaders[CMSphereStyle.kSphereStylePlainWhite] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStylePlainWhite, "atomPlainWhiteShader");
			AtomShaders[CMSphereStyle.kSphereStylePlainBlack] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStylePlainBlack, "atomPlainBlackShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollow] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollow, "atomHollowShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollowEquatorial] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollowEquatorial, "atomHollowEquatorialShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledEquatorial] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledEquatorial, "atomFilledEquatorialShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilled] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilled, "atomFilledShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledInset] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledInset, "atomFilledInsetShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledTwoTone] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledTwoTone, "atomFilledTwoToneShader");
			AtomShaders[CMSphereStyle.kSphereStyleRandomFill] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRandomFill, "atomRandomFillShader");
			AtomShaders[CMSphereStyle.kSphereStyleRenderedTranslucent] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRenderedTranslucent, "atomRenderedTranslucentShader");
			AtomShaders[CMSphereStyle.kSphereStyleRendered] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRendered, "atomRenderedShader");
			AtomShaders[CMSphereStyle.kSphereStyleRenderedTwoTone] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRenderedTwoTone, "atomRenderedTwoToneShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollowDashed] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollowDashed, "atomHollowDashedShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollowStriped] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollowStriped, "atomHollowStripedShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollowHatched] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollowHatched, "atomHollowHatchedShader");
			AtomShaders[CMSphereStyle.kSphereStyleRenderedBeachBall] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRenderedBeachBall, "atomRenderedBeachBallShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledBeachBall] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledBeachBall, "atomFilledBeachBallShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollowVacancy] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollowVacancy, "atomHollowVacancyShader");
			AtomShaders[CMSphereStyle.kSphereStyleHollowDashedVacancy] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleHollowDashedVacancy, "atomHollowDashedVacancyShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledVacancy] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledVacancy, "atomFilledVacancyShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledSmiley] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledSmiley, "atomFilledSmileyShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledFrowny] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledFrowny, "atomFilledFrownyShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledFuzzy] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledFuzzy, "atomFilledFuzzyShader");
			AtomShaders[CMSphereStyle.kSphereStyleRenderedFuzzy] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRenderedFuzzy, "atomRenderedFuzzyShader");
			AtomShaders[CMSphereStyle.kSphereStyleFilledPieChart] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleFilledPieChart, "atomFilledPieChartShader");
			AtomShaders[CMSphereStyle.kSphereStyleRenderedPieChart] = new CMGraphicsAtomShader(CMSphereStyle.kSphereStyleRenderedPieChart, "atomRenderedPieChartShader");


			// Twelve filled and translucent-frame styles use ellipsoidFilledShader, four hollow
			// styles use ellipsoidHollowShader, and the eight rendered styles use
			// ellipsoidRenderedShader. Even so, each style gets its own CMGraphicsEllipsoidShader
			// object built with its own style value.
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilled] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilled, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledEquatorial] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledEquatorial, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledEquatorialOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledEquatorialOctant, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledFrame] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledFrame, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorial] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorial, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledFrameOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledFrameOctant, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleFilledOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleFilledOctant, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleTranslucentFrame] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleTranslucentFrame, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes, "ellipsoidFilledShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleHollow] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleHollow, "ellipsoidHollowShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial, "ellipsoidHollowShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant, "ellipsoidHollowShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleHollowOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleHollowOctant, "ellipsoidHollowShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRendered] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRendered, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorial] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorial, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorialOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorialOctant, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedOctant] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedOctant, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucent] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucent, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial, "ellipsoidRenderedShader");
			EllipsoidShaders[CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes] = new CMGraphicsEllipsoidShader(CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes, "ellipsoidRenderedShader");
		}

		/// <summary>
		/// Queues one atom card per call under the atom's structure. Nothing is deduplicated, so
		/// calling this twice for the same atom queues two cards.
		/// </summary>
		public void DrawAtom(CMAtom atom, CMStructure structure)
		{
			// Depth culling. When DepthProfile[3] is exactly zero, any atom with Z below
			// DepthProfile[14] is dropped; for example, with a threshold of -5, an atom at Z = -6
			// returns before any label or card is queued. When DepthProfile[9] is zero, the same
			// applies to atoms with Z above DepthProfile[20]. A nonzero value at either index
			// disables that side of the cut.
			if (structure.PlotSpecs.UseDepthFading)
			{
				double Z = atom.OrthoCoordinates.Z;
				if ((structure.PlotSpecs.DepthProfile[3] == 0f) && (Z < structure.PlotSpecs.DepthProfile[14]))
					return;
				if ((structure.PlotSpecs.DepthProfile[9] == 0f) && (Z > structure.PlotSpecs.DepthProfile[20]))
					return;
			}


			// The label is queued only after the atom survives culling, so a culled atom loses its
			// label as well.
			if (atom.ShowLabel)
			{
				DrawAtomLabel(atom, structure);
			}

			//Obtain reference to the Cards drawlist for the atoms with the specified style for the specified structure
			//(creating the list if it doesn't exist already)
			List<CMGraphicsAtomCard> cards;
			// The list is created lazily, so a structure with no drawn atoms has no key in
			// AtomsToDraw at all.
			if (AtomsToDraw.ContainsKey(structure))
			{
				cards = AtomsToDraw[structure];
			}
			else
			{
				cards = new List<CMGraphicsAtomCard>();
				AtomsToDraw.Add(structure, cards);
			}
			CMGraphicsAtomCard card = new CMGraphicsAtomCard(atom);
			cards.Add(card);
		}
		/// <summary>
		/// Uses the same culling thresholds and label step as DrawAtom, but the card goes into
		/// EllipsoidsToDraw. An atom passed to both methods with ShowLabel set queues two label
		/// cards.
		/// </summary>
		public void DrawEllipsoid(CMAtom atom, CMStructure structure)
		{
			if (structure.PlotSpecs.UseDepthFading)
			{
				double Z = atom.OrthoCoordinates.Z;
				if ((structure.PlotSpecs.DepthProfile[3] == 0f) && (Z < structure.PlotSpecs.DepthProfile[14]))
					return;
				if ((structure.PlotSpecs.DepthProfile[9] == 0f) && (Z > structure.PlotSpecs.DepthProfile[20]))
					return;
			}


			if (atom.ShowLabel)
			{
				DrawAtomLabel(atom, structure);
			}

			//Obtain reference to the Cards drawlist for the atoms with the specified style for the specified structure
			//(creating the list if it doesn't exist already)
			List<CMGraphicsEllipsoidCard> cards;
			if (EllipsoidsToDraw.ContainsKey(structure))
			{
				cards = EllipsoidsToDraw[structure];
			}
			else
			{
				cards = new List<CMGraphicsEllipsoidCard>();
				EllipsoidsToDraw.Add(structure, cards);
			}
			CMGraphicsEllipsoidCard card = new CMGraphicsEllipsoidCard(atom);
			cards.Add(card);
		}

		/// <summary>
		/// There is no depth check here, so a direct caller gets a label card whatever the atom's
		/// Z. Each call appends one card, built from both the atom and its structure.
		/// </summary>
		public void DrawAtomLabel(CMAtom atom, CMStructure structure)
		{
			//Obtain reference to the LabelCards drawlist for the atoms with the specified style for the specified structure
			//(creating the list if it doesn't exist already)
			List<CMGraphicsAtomLabelCard> cards;
			if (LabelsToDraw.ContainsKey(structure))
			{
				cards = LabelsToDraw[structure];
			}
			else
			{
				cards = new List<CMGraphicsAtomLabelCard>();
				LabelsToDraw.Add(structure, cards);
			}
			CMGraphicsAtomLabelCard card = new CMGraphicsAtomLabelCard(atom, structure);
			cards.Add(card);
		}

		/// <summary>
		/// Vectors skip depth culling and label handling entirely. Each call appends one card built
		/// from the vector alone, so repeated calls give repeated cards.
		/// </summary>
		public void DrawAtomVector(CMAtomVector vector, CMStructure structure)
		{
			//Obtain reference to the VectorCards drawlist for the atoms with the specified style for the specified structure
			//(creating the list if it doesn't exist already)
			List<CMGraphicsAtomVectorCard> cards;
			if (VectorsToDraw.ContainsKey(structure))
			{
				cards = VectorsToDraw[structure];
			}
			else
			{
				cards = new List<CMGraphicsAtomVectorCard>();
				VectorsToDraw.Add(structure, cards);
			}
			CMGraphicsAtomVectorCard card = new CMGraphicsAtomVectorCard(vector);
			cards.Add(card);
		}

		/// <summary>
		/// Keeps at most one elbow card per atom per structure and records on it the thickest bond
		/// seen at that atom.
		/// </summary>
		public void DrawElbowJoint(CMAtom atom, CMBond bond, CMStructure structure)
		{
			// Culling tests the atom's Z, not any point along the bond, against the same profile
			// entries that DrawAtom uses.
			if (structure.PlotSpecs.UseDepthFading)
			{
				double Z = atom.OrthoCoordinates.Z;
				if ((structure.PlotSpecs.DepthProfile[3] == 0f) && (Z < structure.PlotSpecs.DepthProfile[14]))
					return;
				if ((structure.PlotSpecs.DepthProfile[9] == 0f) && (Z > structure.PlotSpecs.DepthProfile[20]))
					return;
			}

			Dictionary<CMAtom, CMGraphicsElbowJointCard> cards;
			//Obtain reference to the Cards drawlist for the atoms with the specified style for the specified structure
			//(creating the list if it doesn't exist already)
			if (ElbowsToDraw.ContainsKey(structure))
			{
				cards = ElbowsToDraw[structure];
			}
			else
			{
				cards = new Dictionary<CMAtom, CMGraphicsElbowJointCard>();
				// The indexer is used here where the other methods call Add; both behave the same
				// because the key was just found to be absent.
				ElbowsToDraw[structure] = cards;
			}

			//if that atom is joined already then don't render again
			if (cards.ContainsKey(atom))
			{
				//keep the thickness of the thicker bond at this joint

				CMGraphicsElbowJointCard Record = cards[atom];
				// A thin bond scores ThinBondRadiusFrac and any other style scores 1. For example,
				// with ThinBondRadiusFrac at 0.3 and a card at radius 0.3, a thick bond scores 1,
				// which is greater than 0.3, so Bond and Radius are replaced. A second thin bond
				// scores 0.3, which is not greater, so the earlier bond stays. An equal score
				// never replaces the existing bond.
				double newThickness = CMGraphicsBondsManager.IsBondStyleThin(bond.Style) ? structure.ThinBondRadiusFrac : 1;
				if (newThickness > Record.Radius)
				{
					Record.Bond = bond;
					Record.Radius = (float)newThickness;
				}
				return;
			}
			else
			{
				// The card's constructor gives a thin first bond ThinBondRadiusFrac and any other
				// style 1; a later thicker bond at the same atom raises it through the branch above.
				CMGraphicsElbowJointCard card = new CMGraphicsElbowJointCard(atom, bond, (float)structure.ThinBondRadiusFrac);
				cards[atom] = card;
			}
		}

		/// <summary>
		/// Removes every structure's key, not just the contents of its list, so the next Draw call
		/// for a structure starts a fresh list. The Current dictionaries, the label, vector and
		/// elbow draw-list maps, and all buffers are left untouched.
		/// </summary>
		public void ClearDrawLists()
		{
			AtomsToDraw.Clear();
			EllipsoidsToDraw.Clear();
			LabelsToDraw.Clear();
			VectorsToDraw.Clear();
			ElbowsToDraw.Clear();
		}
		/// <summary>
		/// Empties the six flat buffer lists only. The ByStructure dictionaries, the pending draw
		/// lists and the OpenGL names made in the constructor are not affected.
		/// </summary>
		public void ClearAllBuffers()
		{
			AllSingleColorAtomBuffers.Clear();
			AllMultiColorAtomBuffers.Clear();
			AllEllipsoidBuffers.Clear();
			AllLabelBuffers.Clear();
			AllElbowBuffers.Clear();
			AllVectorBuffers.Clear();
		}
	}
}
