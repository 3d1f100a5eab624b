/*
 * Builds a COLLADA 1.4.1 scene from a set of structures and saves it as XML. ExportStructures
 * creates the document and its libraries and writes the light entries. It then passes once over
 * the structures to write shared meshes, effects and materials, recording their ids in
 * dictionaries keyed by colour, shape or style so that repeats can share them. Next come the
 * camera and the visual scene, whose node writers, such as ExportAtom, ExportBondSegment,
 * ExportPolyhedron and ExportEllipsoid, append instances to MainScene and find those ids again by
 * rebuilding the same keys. WriteCamera must come before the scene, as it sets the ranges that
 * place the camera node and the lights.
 */
using CMUtils.Internal;
using AlreDor.CMGraphics;
using AlreDor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using CMUtils;
using GlmNet;
using System.Windows;
using System.Xml;
using System.Globalization;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Keeps the document, its library elements, the id counters and the lookup maps in fields, so
    /// the writers of the first pass and the node writers of the scene pass share them within one
    /// ExportStructures call. Every map is keyed by a formatted string, so a change to the key
    /// format in a writer has to be made in its matching reader as well, or lookups stop finding
    /// entries.
    /// </summary>
    public class CMCOLLADAFileExporter: CM3DFileExporter
    {
        /// <summary>
        /// Id of the shared unit sphere geometry. ColorSignature returns this string for every
        /// sphere style it does not segment, so all such atoms instance one mesh and bind its
        /// 'AtomGeometry_Material' symbol; ExportSphere uses it for sphere-style bond pieces too.
        /// </summary>
        static string standardAtomName = "AtomGeometry";
        /// <summary>
        /// Scales PointIntensity1 for the backlight colour: an intensity of 0.8 gives a backlight
        /// colour of '0.40 0.40 0.40', while the main light keeps 0.80.
        /// </summary>
        static double kAmbientMultiplier = 0.5;
        /// <summary>
        /// The document under construction. Every element and attribute in this class is created
        /// from it, including those made in AttributeWithName, so it has to be assigned before any
        /// writer runs.
        /// </summary>
        XmlDocument Doc;
        XmlElement Root;
        /// <summary>
        /// Library elements that ExportStructures creates and appends to Root in a fixed order
        /// before anything is written into them. Writers add their entries under these, and
        /// SelectSingleNode checks on GeometriesLibrary decide whether a shared mesh such as
        /// AtomGeometry, BondGeometry or UnitCellSectionGeometry has already been written.
        /// </summary>
        XmlElement EffectsLibrary;
        XmlElement MaterialsLibrary;
        XmlElement GeometriesLibrary;
        XmlElement CamerasLibrary;
        XmlElement LightsLibrary;
        XmlElement SceneLibrary;
        /// <summary>
        /// Top-level scene element; WriteVisualScene adds to it the single instance_visual_scene
        /// that selects the CMPlot_0 visual scene.
        /// </summary>
        XmlElement Scene;
        /// <summary>
        /// The visual_scene element. Each node writer in this class appends its node here, so it
        /// stays null until WriteVisualScene assigns it, and those writers can only run after that
        /// point.
        /// </summary>
        XmlElement MainScene;
        /// <summary>
        /// Extent of the plotted box, set by whichever camera writer runs. ZRange later places the
        /// camera node and sets how far each light node sits from the origin; XRange and YRange are
        /// read only for the orthographic xmag.
        /// </summary>
        float XRange, YRange, ZRange;
        /// <summary>
        /// Next number for the AtomEffect_n and AtomMaterial_n pair, shared by WriteAtoms,
        /// ExportAtom and WriteMaterialsForEllipsoids. The AtomMaterials map holds several key
        /// forms: three F3 colour values with no spaces (ExportAtom, ExportSphere, ellipsoids),
        /// three values with spaces or a segmented signature (WriteAtoms), a colour followed by 'R'
        /// for ellipsoid rings, and the fixed axes key ending in 'X'.
        /// </summary>
        int atomMaterial;
        /// <summary>
        /// Counters for node ids, reset to 0 at the start of each export. bondID is advanced before
        /// its first use, so bond nodes count from 1; all the others are used and then advanced, so
        /// their nodes count from 0.
        /// </summary>
        int atomID, bondID, ellipsoidID, polyID, unitCellSegmentID, vectorID, sphereID;

        // Atom export
        Dictionary<string, string> AtomMaterials = new Dictionary<string, string>();
        /// <summary>
        /// Atoms chosen by GetAtomsToExport for the structure that WriteAtoms is handling; the list
        /// is replaced on every call, so it only ever holds one structure's atoms.
        /// </summary>
        List<CMAtom> AtomsToExport;

        // Bond export
        List<CMBond> BondsToExport;
        /// <summary>
        /// Maps a MaterialKeyForBond key to a base id 'BondMaterial_n'. The materials actually
        /// written carry a suffix, 'BondMaterial_n_0' and, for two-colour styles, also '_1';
        /// ExportBondSegment adds that suffix from the segment number when it binds a material.
        /// </summary>
        Dictionary<string, string> BondMaterials = new Dictionary<string, string>();

        // Poly export
        // Polyhedron keys and unit cell ids carry the structure's place in this list, as their
        // shape and effect depend on the structure.
        List<CMStructure> StructuresToExport;
        /// <summary>
        /// Maps the host atom's colour plus the structure's index, as 'r g b i' with F3 colours and
        /// single spaces, to 'PolyMaterial_n'. WritePolyhedra fills it and ExportPolyhedron reads
        /// it with the same format.
        /// </summary>
        Dictionary<string, string> PolyMaterials = new Dictionary<string, string>();
        /// <summary>
        /// Maps a vector colour, three F3 values with no spaces, to 'VectorMaterial_n'.
        /// WriteVectors replaces it with a grown copy for each structure that has vectors, and
        /// ExportVector reads it.
        /// </summary>
        Dictionary<string, string> VectorMaterials = new Dictionary<string, string>();
        /// <summary>
        /// Maps the host atom's truncated fractional coordinates plus the structure's index to
        /// 'Polyhedron_n'; the geometry id actually written is that name followed by 'Geometry'.
        /// </summary>
        Dictionary<string, string> PolyhedronModels = new Dictionary<string, string>();
        /// <summary>
        /// Maps the key built from an ellipsoid's nine axis components and its style to
        /// 'EllipsoidGeometry_n'. WriteGeometryForEllipsoids fills it, and ExportEllipsoid must
        /// rebuild the identical key to find the mesh again.
        /// </summary>
        Dictionary<string, string> EllipsoidModels = new Dictionary<string, string>();

        public CMCOLLADAFileExporter()
        {
            // Sets the inherited SphereDetailLevel, which this class passes to
            // GenerateEllipsoidMesh and GenerateEllipsoidEquators when it writes ellipsoid and
            // ring meshes.
            SphereDetailLevel = 64;
        }

        /// <summary>
        /// Builds the whole document and saves it to fileName. Library entries are written per
        /// structure first, the camera then fixes the ranges, and WriteVisualScene adds the nodes
        /// that refer back to those entries. Doc.Save is the last step, so an exception thrown by
        /// any writer ends the call before a file is saved.
        /// </summary>
        public override void ExportStructures(
            IEnumerable<CMStructure> structures,
            string fileName,
            string version,
            CMPlotSpecs plotSpecs)
        {
            // Any null argument ends the export at once, before a document is created or any file
            // is written, and no error is reported to the caller.
            if ((structures == null) || (fileName == null) || (plotSpecs == null)) return;
            // Taken before any writer runs, because every IndexOf call in the writers reads this
            // list to number per-structure ids.
            StructuresToExport = structures.ToList();

            Doc = new XmlDocument();
            // The declaration is appended first so that Save writes it at the top, with UTF-8
            // encoding and standalone set to 'no'.
            XmlNode docNode = Doc.CreateXmlDeclaration("1.0", "UTF-8", "no");
            Doc.AppendChild(docNode);

            XmlElement colladaNode = Doc.CreateElement("COLLADA");
            Doc.AppendChild(colladaNode);

            // The namespace is added as a plain xmlns attribute, so the saved root carries it and
            // an XML reader places all the unprefixed elements of the file under the COLLADA
            // schema namespace.
            XmlAttribute attrib = Doc.CreateAttribute("xmlns");
            attrib.Value = "http://www.collada.org/2005/11/COLLADASchema";
            XmlAttribute attrib2 = Doc.CreateAttribute("version");
            attrib2.Value = "1.4.1";
            colladaNode.Attributes.Append(attrib);
            colladaNode.Attributes.Append(attrib2);

            // Root has to be assigned before WriteHeaderToDocument, which appends the asset
            // element to it; asset therefore becomes the first child, ahead of every library.
            Root = colladaNode;
            WriteHeaderToDocument(version);
            EffectsLibrary = Doc.CreateElement("library_effects");
            MaterialsLibrary = Doc.CreateElement("library_materials");
            GeometriesLibrary = Doc.CreateElement("library_geometries");
            CamerasLibrary = Doc.CreateElement("library_cameras");
            LightsLibrary = Doc.CreateElement("library_lights");
            SceneLibrary = Doc.CreateElement("library_visual_scenes");
            Scene = Doc.CreateElement("scene");

            // Libraries are appended in this order before anything is written into them, so their
            // order in the file stays fixed whatever order the writers later run in; scene is the
            // last child.
            Root.AppendChild(EffectsLibrary);
            Root.AppendChild(MaterialsLibrary);
            Root.AppendChild(GeometriesLibrary);
            Root.AppendChild(CamerasLibrary);
            Root.AppendChild(LightsLibrary);
            Root.AppendChild(SceneLibrary);
            Root.AppendChild(Scene);

            // Only the light library entries are written here; their scene nodes wait for
            // WriteVisualScene, by which time WriteCamera has set ZRange.
            AddLightsForPlotSpecs(plotSpecs);

            atomID = bondID = ellipsoidID = polyID = unitCellSegmentID = vectorID = sphereID = 0;

            foreach (CMStructure structure in structures)
            {
                if (!structure.IsMolecule)
                {
                    // Any structure that is not a molecule is treated as a CMCrystal. The unit
                    // cell edge material and face geometry are written once per crystal and carry
                    // its place in the list; the shared edge geometry is written once per file.
                    WriteUnitCellMaterialForCrystal(structure as CMCrystal);
                    WriteUnitCellGeometryForCrystal(structure as CMCrystal);
                    WriteUnitCellFaceGeometryForCrystal(structure as CMCrystal);
                }
                    
                // Each writer checks its own map or an existing geometry id before writing, so the
                // shared atom, bond and unit cell meshes are written at most once, whichever
                // writer reaches them first.
                WriteAtoms(structure);
                WriteBonds(structure);
                WritePolyhedra(structure);

                // Ellipsoid meshes and materials are written only for thermal-ellipsoid models,
                // the same test WriteVisualScene applies before exporting ellipsoid nodes.
                if (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid)
                {
                    WriteEllipsoids(structure);
                }
                WriteVectors(structure);
            }

            // Must run before WriteVisualScene, which reads the ZRange set here for the camera
            // node and the light nodes.
            WriteCamera(structures, plotSpecs);
            WriteVisualScene(plotSpecs, structures);
            Doc.Save(fileName);
        }

        #region Document writing. 

        /// <summary>
        /// Writes the asset block under Root: a contributor whose authoring tool text includes
        /// version, created and modified stamps both taken from the same local clock reading, and
        /// an up axis of Y_UP.
        /// </summary>
        void WriteHeaderToDocument(string version)
        {
            string appName = String.Format(" ZalsaTor for Windows {0}", version);
            DateTime currentDate = DateTime.Now;
            string dateString = String.Format("{0:yyyy-MM-dd'T'hh:mm:ss'Z'}", currentDate);
            string up = "Y_UP";
            XmlElement assetNode = Doc.CreateElement("asset");
            XmlElement contributorNode = Doc.CreateElement("contributor");
            XmlElement authoringTool = Doc.CreateElement("authoring_tool");
            XmlElement createdNode = Doc.CreateElement("created");
            XmlElement modifiedNode = Doc.CreateElement("modified");
            XmlElement upAxisNode = Doc.CreateElement("up_axis");
            assetNode.AppendChild(contributorNode);
            contributorNode.AppendChild(authoringTool);
            authoringTool.InnerText = appName;
            Root.AppendChild(assetNode);

            createdNode.InnerText = dateString;
            assetNode.AppendChild(createdNode);
            modifiedNode.InnerText = dateString;
            assetNode.AppendChild(modifiedNode);
            upAxisNode.InnerText = up;
            assetNode.AppendChild(upAxisNode);
        }

        /// <summary>
        /// Writes the single visual scene: a camera node, the light nodes, then each structure's
        /// nodes in list order, and finally the scene's instance of it. Which kinds of node a
        /// structure gets depends on its model type, tested below in the same way the first pass
        /// tested it.
        /// </summary>
        void WriteVisualScene(CMPlotSpecs plotSpecs, IEnumerable<CMStructure> structures)
        {
            // Only one plot is written, so the id is always CMPlot_0 and the instance_visual_scene
            // at the end refers to that same string.
            int plotID = 0;
            XmlElement visualScene = Doc.CreateElement("visual_scene");
            visualScene.Attributes.Append(AttributeWithName("id", String.Format("CMPlot_{0}", plotID)));
            SceneLibrary.AppendChild(visualScene);

            XmlElement camera = Doc.CreateElement("node");
            camera.Attributes.Append(AttributeWithName("name", "CMCamera"));
            visualScene.AppendChild(camera);

            XmlElement translate = Doc.CreateElement("translate");
            // The camera node is moved half the depth range out along +Z and then given a lookat
            // from twice the range toward the origin, with +Y up. With a ZRange of 22 the
            // translate is 11 and the eye sits at z = 44.
            translate.InnerText = String.Format("0.000 0.000 {0:F6}", ZRange / 2.0f);
            camera.AppendChild(translate);

            XmlElement lookAt = Doc.CreateElement("lookat");
            lookAt.InnerText = String.Format(
                "0.000 0.000 {0:F6}\n0.00 0.00 0.00\n 0.000 1.000 0.000",
                ZRange * 2.0);
            camera.AppendChild(lookAt);

            XmlElement instanceCamera = Doc.CreateElement("instance_camera");
            // Refers to the 'CMCamera' element that WriteCamera put in the camera library; the two
            // ids must match.
            instanceCamera.Attributes.Append(AttributeWithName("url", "#CMCamera"));
            camera.AppendChild(instanceCamera);

            // Assigned before any node writer runs, since each of them appends to MainScene.
            MainScene = visualScene;
            // Light nodes come after the camera node and before every structure node, and they
            // read ZRange for their distance from the origin.
            AddLightsToVisualScene(visualScene, plotSpecs, camera);

            foreach (CMStructure structure in structures)
            {
                // Crystals get their unit cell nodes first, so in the scene the cell appears
                // before the atoms, bonds and polyhedra of the same structure.
                if (!structure.IsMolecule)
                {
                    ExportUnitCellForCrystal((CMCrystal)structure);
                }
                // Polyhedron nodes are exported only for polyhedral models; for those models atoms
                // and bonds follow as well.
                if (structure.ModelType == CMModelType.kModelTypePolyhedral)
                    ExportPolyhedraInStructure(structure);
                // Atoms are exported for ball-and-stick, space-filling, polyhedral and
                // thermal-ellipsoid models; any other model type, wireframe among them, gets no
                // atom nodes.
                if ((structure.ModelType == CMModelType.kModelTypeBallAndStick) ||
                    (structure.ModelType == CMModelType.kModelTypeSpaceFilling) ||
                    (structure.ModelType == CMModelType.kModelTypePolyhedral) ||
                    (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid))
                    ExportAtomsInStructure(structure);
                // Bonds are exported for every model except space-filling, the same model that
                // WriteBonds skips when it writes bond materials.
                if (structure.ModelType != CMModelType.kModelTypeSpaceFilling)
                    ExportBondsInStructure(structure);
                if (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid)
                {
                    ExportEllipsoidsForStructure(structure); 
                }
                // Vectors are exported for every structure; WriteVectors wrote materials only for
                // structures that have vectors.
                ExportVectorsForStructure(structure);
            }


            XmlElement instanceScene = Doc.CreateElement("instance_visual_scene");
            instanceScene.Attributes.Append(AttributeWithName("url", String.Format("#CMPlot_{0}", plotID)));
            Scene.AppendChild(instanceScene);
        }

        public override void ExportAtomsInStructure(CMStructure structure)
        {
            base.ExportAtomsInStructure(structure);
        }

        /// <summary>
        /// Forwards to the three-argument form with isElbowJoint false, so the atom is sized and
        /// named as an ordinary atom.
        /// </summary>
        protected override void ExportAtom(CMAtom atom, CMStructure structure)
        {
            ExportAtom(atom, structure, false);
        }

        /// <summary>
        /// Appends one node that instances the atom's geometry, scaled to its radius and moved to
        /// its place relative to the structure's plot centre. The node is named from atomID with a
        /// CMAtom_ or CMElbowJoint_ prefix, and a new effect and material are written here when
        /// none exists yet for the atom's colour key.
        /// </summary>
        protected override void ExportAtom(CMAtom atom, CMStructure structure, bool isElbowJoint)
        {
            CMVector structurePlotCentre = structure.PlotCentre;
            // The signature names the geometry to instance: 'AtomGeometry' for plain styles or the
            // segmented id under which WriteAtoms wrote a per-vertex coloured mesh.
            string atomColorSignature = ColorSignature(atom);
            CMVector atomCoordinates = atom.OrthoCoordinates;
            // Coordinates are made relative to PlotCentre, as for every other node, so the plot
            // centre lands at the origin the camera looks at.
            atomCoordinates = CMVectorMath.SubtractVector(atomCoordinates, structurePlotCentre);

            // Both prefixes number from the same atomID counter, so elbow joints and atoms never
            // share a number within one file.
            XmlElement node = Doc.CreateElement("node");
            if (isElbowJoint)
            {
                node.Attributes.Append(AttributeWithName("id", String.Format("CMElbowJoint_{0}", atomID)));
                node.Attributes.Append(AttributeWithName("name", String.Format("CMElbowJoint_{0}", atomID)));
            } 
            else
            {
                node.Attributes.Append(AttributeWithName("id", String.Format("CMAtom_{0}", atomID)));
                node.Attributes.Append(AttributeWithName("name", String.Format("CMAtom_{0}", atomID)));
            }
            
            MainScene.AppendChild(node);

            mat4 translationMatrix = glm.translate(
                mat4.identity(),
                new vec3((float)atomCoordinates.X, (float)atomCoordinates.Y, (float)atomCoordinates.Z));
            float atomRadius;
            // An ordinary atom takes its full radius in space-filling models and Radius times
            // BSSphereRadiusFrac otherwise, never below MinBallRadius. For a Radius of 1.2 and a
            // fraction of 0.4 that is 0.48, raised to 0.5 when MinBallRadius is 0.5.
            if (isElbowJoint == false)
            {
                atomRadius = (float)(structure.ModelType == CMModelType.kModelTypeSpaceFilling ? atom.Radius :
                atom.Radius * structure.BSSphereRadiusFrac);
                atomRadius = (float)Math.Max(structure.MinBallRadius, atomRadius);
            } else
            {
                // An elbow joint's radius is MinBallRadius times StickRadiusFrac times the atom's
                // own radius, with no floor applied.
                atomRadius = (float)(structure.MinBallRadius * structure.StickRadiusFrac*atom.Radius);
            }
            
            mat4 scalingMatrix = glm.scale(
                mat4.identity(),
                new vec3(atomRadius, atomRadius, atomRadius));
            // Translation times scale applies the scale first, so the unit mesh is sized about its
            // own centre and then moved; the reverse product would scale the offset as well and
            // move the atom.
            mat4 transformationMatrix = translationMatrix * scalingMatrix;
            string transformationString = mat4ToString(transformationMatrix);

            XmlElement transformation = Doc.CreateElement("matrix");
            transformation.Attributes.Append(AttributeWithName("sid", "transform"));
            transformation.InnerText = transformationString;
            node.AppendChild(transformation);

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", String.Format("#{0}", atomColorSignature)));
            node.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            // This key has three F3 values and no spaces, the form WriteMaterialsForEllipsoids and
            // ExportSphere also use. When it has no entry, a new AtomEffect_n and AtomMaterial_n
            // are written now, stored under the key, and atomMaterial advances.
            string colorKey = String.Format("{0:F3}{1:F3}{2:F3}", atom.Color.Red, atom.Color.Green, atom.Color.Blue);
            string material = AtomMaterials.ContainsKey(colorKey) ? AtomMaterials[colorKey] : null;
            if (material == null)
            {
                colorKey = String.Format("{0:F3}{1:F3}{2:F3}", atom.Color.Red, atom.Color.Green, atom.Color.Blue);
                WriteEffectForAtom(atom, atomMaterial);
                WriteMaterialForAtom(atomMaterial);
                material = String.Format("AtomMaterial_{0}", atomMaterial);
                AtomMaterials[colorKey] = material;
                ++atomMaterial;
            }

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            // The symbol must equal the material attribute that WriteAtomGeometry put on this
            // geometry's triangles, '<signature>_Material', or the material is not bound to them.
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", String.Format("{0}_Material", atomColorSignature)));
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}", material)));
            techniqueCommon.AppendChild(instanceMaterial);
            ++atomID;
        }

        protected override void ExportBondsInStructure(CMStructure structure)
        {
            base.ExportBondsInStructure(structure);
        }

        /// <summary>
        /// COLLADA scenes carry no text, and ExportStructures exports no labels.
        /// </summary>
        protected override void ExportAtomLabel(CMAtom atom, CMStructure structure)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A sphere of a sphere-style bond: the unit atom sphere, scaled to radius and moved to
        /// location, with the atom material of its colour where one was written.
        /// </summary>
        protected override void ExportSphere(vec3 location, float radius, CMColor color)
        {
            // Post-increment, so the first sphere of a file is CMSphere_0.
            string identifier = String.Format("CMSphere_{0}", sphereID++);
            XmlElement node = Doc.CreateElement("node");
            node.Attributes.Append(AttributeWithName("id", identifier));
            node.Attributes.Append(AttributeWithName("name", identifier));
            MainScene.AppendChild(node);

            // Same scale-then-move order as ExportAtom, but location is used as given, with no
            // plot-centre shift applied here.
            mat4 transformationMatrix = glm.translate(mat4.identity(), location) * glm.scale(mat4.identity(), new vec3(radius, radius, radius));
            XmlElement transformation = Doc.CreateElement("matrix");
            transformation.Attributes.Append(AttributeWithName("sid", "transform"));
            transformation.InnerText = mat4ToString(transformationMatrix);
            node.AppendChild(transformation);

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", String.Format("#{0}", standardAtomName)));
            node.AppendChild(instanceGeometry);

            // The key form matches ExportAtom's. Without a material for this colour the instance
            // gets no bind_material, and the sphere is instanced with no material bound to its
            // triangles.
            string colorKey = String.Format("{0:F3}{1:F3}{2:F3}", color.Red, color.Green, color.Blue);
            if (AtomMaterials.ContainsKey(colorKey))
            {
                XmlElement bindMaterial = Doc.CreateElement("bind_material");
                instanceGeometry.AppendChild(bindMaterial);
                XmlElement techniqueCommon = Doc.CreateElement("technique_common");
                bindMaterial.AppendChild(techniqueCommon);
                XmlElement instanceMaterial = Doc.CreateElement("instance_material");
                instanceMaterial.Attributes.Append(AttributeWithName("symbol", String.Format("{0}_Material", standardAtomName)));
                instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}", AtomMaterials[colorKey])));
                techniqueCommon.AppendChild(instanceMaterial);
            }
        }

        /// <summary>
        /// Appends one node for one segment of a bond, instancing the shared BondGeometry with the
        /// given matrix. Segment 0 starts a new bond number and later segments reuse it, so the
        /// first bond of a file gives CMBond_1_Segment_0, CMBond_1_Segment_1 and so on.
        /// </summary>
        protected override void ExportBondSegment(CMBond bond, mat4 transformationMatrix, CMStructure structure, int segment)
        {
            if (segment == 0)
                bondID++;
            string identifier = String.Format("CMBond_{0}_Segment_{1}", bondID, segment);
            XmlElement node = Doc.CreateElement("node");
            node.Attributes.Append(AttributeWithName("id", identifier));
            node.Attributes.Append(AttributeWithName("name", identifier));
            MainScene.AppendChild(node);

            string transformationString = mat4ToString(transformationMatrix);

            XmlElement transformation = Doc.CreateElement("matrix");
            transformation.Attributes.Append(AttributeWithName("sid", "transform"));
            transformation.InnerText = transformationString;
            node.AppendChild(transformation);

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", "#BondGeometry"));
            node.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            // The key is rebuilt exactly as WriteBonds stored it; an unknown key leaves the base
            // name empty, so the target becomes '#_0' or '#_1'.
            string bondMaterialKey = MaterialKeyForBond(bond);
            string targetMaterial = BondMaterials.ContainsKey(bondMaterialKey) ? BondMaterials[bondMaterialKey] : "";

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", String.Format("BondGeometry_Material")));
            // Even segments bind material _0 and odd ones _1, so with two colours the bands
            // alternate: segments 0, 1 and 2 take _0, _1 and _0.
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}_{1}", targetMaterial, segment%2)));
            techniqueCommon.AppendChild(instanceMaterial);
        }

        /// <summary>
        /// Appends one node per polyhedron, moved to its centroid relative to the plot centre,
        /// instancing the geometry WritePolyhedra stored for its host-atom signature and binding
        /// the fill material and, when frames are drawn, the edge material.
        /// </summary>
        protected override void ExportPolyhedron(CMPolyhedron poly, CMStructure structure)
        {
            CMVector structurePlotCentre = structure.PlotCentre;
            XmlElement node = Doc.CreateElement("node");
            node.Attributes.Append(AttributeWithName("id", String.Format("CMPoly{0}", polyID)));
            node.Attributes.Append(AttributeWithName("name", String.Format("CMPoly{0}", polyID)));
            MainScene.AppendChild(node);

            XmlElement translate = Doc.CreateElement("translate");
            CMVector polyCentroid = poly.Centroid();
            polyCentroid = CMVectorMath.SubtractVector(polyCentroid, structurePlotCentre);
            // A translate element with default number formatting is used rather than a matrix, so
            // no rotation or scaling is applied to the stored geometry.
            translate.InnerText = String.Format("{0} {1} {2}", polyCentroid.X, polyCentroid.Y, polyCentroid.Z);
            node.AppendChild(translate);

            // Keeps only the fractional part by truncating toward zero, so 1.25 becomes 0.25 and
            // -0.25 stays -0.25. Polyhedra of one structure whose host atoms differ by whole lattice
            // steps get the same signature and share one geometry written in WritePolyhedra.
            CMVector hostAtomFracCoords = poly.HostAtom.FracCoordinates.Clone();
            hostAtomFracCoords.X -= (int)hostAtomFracCoords.X;
            hostAtomFracCoords.Y -= (int)hostAtomFracCoords.Y;
            hostAtomFracCoords.Z -= (int)hostAtomFracCoords.Z;

            // Must match the signature format in WritePolyhedra exactly, F3 fractions then a space
            // and the structure index, or the lookup finds no geometry.
            string polyhedronSignature = String.Format("{0:F3}{1:F3}{2:F3} {3}", hostAtomFracCoords.X, hostAtomFracCoords.Y, hostAtomFracCoords.Z, StructuresToExport.IndexOf(structure));
            string polyhedronGeometry = PolyhedronModels.ContainsKey(polyhedronSignature) ? PolyhedronModels[polyhedronSignature] : null;

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", String.Format("#{0}Geometry", polyhedronGeometry)));
            node.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            CMColor polyColor = poly.HostAtom.Color;
            string colorKey = String.Format("{0:F3} {1:F3} {2:F3} {3}", polyColor.Red, polyColor.Green, polyColor.Blue, StructuresToExport.IndexOf(structure));
            // Indexes the map directly: a colour key that WritePolyhedra did not add throws
            // KeyNotFoundException here.
            string materialName = this.PolyMaterials[colorKey];

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            // PolyMaterial and PolyEdgeMaterial are the material names on the triangles and lines
            // that WriteGeometryForPoly writes, so the symbols must keep those names.
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", "PolyMaterial"));
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}", materialName)));
            techniqueCommon.AppendChild(instanceMaterial);

            // The edge binding uses the same frame test that made WritePolyhedra write the '_edge'
            // material and WriteGeometryForPoly write the line list.
            if (structure.PolyFrameStyle != CMPolyFrameStyle.kPolyFrameStyleNone)
            {
                instanceMaterial = Doc.CreateElement("instance_material");
                instanceMaterial.Attributes.Append(AttributeWithName("symbol", "PolyEdgeMaterial"));
                instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}_edge", materialName)));
                techniqueCommon.AppendChild(instanceMaterial);
            }

            ++polyID;
        }

        /// <summary>
        /// Picks the camera from UsePerspective; either writer also sets XRange, YRange and ZRange,
        /// which the scene pass reads.
        /// </summary>
        private void WriteCamera(IEnumerable<CMStructure> structures, CMPlotSpecs plotSpecs)
        {
            if (plotSpecs.UsePerspective)
            {
                WritePerspectiveCameraForStructures(structures);
            } else
            {
                WriteOrthographicCameraForStructures(structures);
            }
        }

        /// <summary>
        /// Writes an orthographic camera sized from the union over all structures of a cube of
        /// half-side MaxDim plus one, shifted by each structure's plot centre.
        /// </summary>
        void WriteOrthographicCameraForStructures(IEnumerable<CMStructure> structures)
        {
            XmlElement camera = Doc.CreateElement("camera");
            camera.Attributes.Append(AttributeWithName("id", "CMCamera"));
            CamerasLibrary.AppendChild(camera);

            XmlElement optics = Doc.CreateElement("optics");
            camera.AppendChild(optics);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            optics.AppendChild(techniqueCommon);
            XmlElement orthographic = Doc.CreateElement("orthographic");
            techniqueCommon.AppendChild(orthographic);

            CMVector minCoords = new CMVector(Double.MaxValue, Double.MaxValue, Double.MaxValue);
            CMVector maxCoords = new CMVector(Double.MinValue, Double.MinValue, Double.MinValue);
            // A one-unit margin on each side: a MaxDim of 10 gives corners at -11 and +11 on every
            // axis.
            CMVector safetyOffset = new CMVector(1d, 1d, 1d);
            foreach (CMStructure structure in structures)
            {
                CMVector vecA, vecB;
                CMVector structurePlotCentre = structure.PlotCentre;
                vecA = new CMVector(-structure.MaxDim, -structure.MaxDim, -structure.MaxDim);
                vecA = CMVectorMath.SubtractVector(vecA, safetyOffset);
                vecB = new CMVector(structure.MaxDim, structure.MaxDim, structure.MaxDim);
                vecB = CMVectorMath.Add(vecB, safetyOffset);

                // Both corners are shifted by the plot centre, just as the nodes are, so the box
                // describes what the scene actually holds.
                vecA = CMVectorMath.SubtractVector(vecA, structurePlotCentre);
                vecB = CMVectorMath.SubtractVector(vecB, structurePlotCentre);

                if (vecA.X < minCoords.X)
                    minCoords.X = vecA.X;
                if (vecA.Y < minCoords.Y)
                    minCoords.Y = vecA.Y;
                if (vecA.Z < minCoords.Z)
                    minCoords.Z = vecA.Z;
                if (vecB.X > maxCoords.X)
                    maxCoords.X = vecB.X;
                if (vecB.Y > maxCoords.Y)
                    maxCoords.Y = vecB.Y;
                if (vecB.Z > maxCoords.Z)
                    maxCoords.Z = vecB.Z;
            }
            // With a MaxDim of 10 and a plot centre at the origin each range is 22. With no
            // structures the seeds stay in place, and the difference of the two extreme doubles
            // overflows to infinity.
            XRange = (float)Math.Abs(maxCoords.X - minCoords.X);
            YRange = (float)Math.Abs(maxCoords.Y - minCoords.Y);
            ZRange = (float)Math.Abs(maxCoords.Z - minCoords.Z);

            XmlElement xmag = Doc.CreateElement("xmag");
            // xmag takes a quarter of the wider of the X and Y ranges: a range of 22 gives
            // 5.500000.
            xmag.InnerText = String.Format("{0:F6}", XRange > YRange ? XRange / 4.0 : YRange / 4.0);

            orthographic.AppendChild(xmag);

            XmlElement aspectRatio = Doc.CreateElement("aspect_ratio");
            aspectRatio.InnerText = "1.0";
            orthographic.AppendChild(aspectRatio);

            XmlElement znear = Doc.CreateElement("znear");
            znear.InnerText = "1.0";
            orthographic.AppendChild(znear);

            XmlElement zfar = Doc.CreateElement("zfar");
            // zfar is sixteen times the depth range, 352.000 for a range of 22; znear stays fixed
            // at 1.0.
            zfar.InnerText = String.Format("{0:F3}", ZRange * 16.0);
            orthographic.AppendChild(zfar);
        }

        /// <summary>
        /// Writes a perspective camera with the same box as the orthographic writer, except that
        /// the two corners are rotated by each structure's OriMat before the plot centre is
        /// subtracted; the field of view is fixed.
        /// </summary>
        void WritePerspectiveCameraForStructures(IEnumerable<CMStructure> structures)
        {
            XmlElement camera = Doc.CreateElement("camera");
            camera.Attributes.Append(AttributeWithName("id", "CMCamera"));
            CamerasLibrary.AppendChild(camera);

            XmlElement optics = Doc.CreateElement("optics");
            camera.AppendChild(optics);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            optics.AppendChild(techniqueCommon);
            XmlElement perspective = Doc.CreateElement("perspective");
            techniqueCommon.AppendChild(perspective);

            CMVector minCoords = new CMVector(Double.MaxValue, Double.MaxValue, Double.MaxValue);
            CMVector maxCoords = new CMVector(Double.MinValue, Double.MinValue, Double.MinValue);
            CMVector safetyOffset = new CMVector(1d, 1d, 1d);
            foreach (CMStructure structure in structures)
            {
                CMVector vecA, vecB;
                CMMatrix oriMat = structure.OriMat;
                CMVector structurePlotCentre = structure.PlotCentre;
                vecA = new CMVector(-structure.MaxDim, -structure.MaxDim, -structure.MaxDim);
                vecA = CMVectorMath.SubtractVector(vecA, safetyOffset);
                vecB = new CMVector(structure.MaxDim, structure.MaxDim, structure.MaxDim);
                vecB = CMVectorMath.Add(vecB, safetyOffset);

                // Only the two opposite corners are rotated, and the minimum and maximum are then
                // taken per axis from those two rotated points.
                vecA = CMMatrixMath.MultiplyVector(oriMat, vecA);
                vecB = CMMatrixMath.MultiplyVector(oriMat, vecB);

                vecA = CMVectorMath.SubtractVector(vecA, structurePlotCentre);
                vecB = CMVectorMath.SubtractVector(vecB, structurePlotCentre);

                if (vecA.X < minCoords.X)
                    minCoords.X = vecA.X;
                if (vecA.Y < minCoords.Y)
                    minCoords.Y = vecA.Y;
                if (vecA.Z < minCoords.Z)
                    minCoords.Z = vecA.Z;
                if (vecB.X > maxCoords.X)
                    maxCoords.X = vecB.X;
                if (vecB.Y > maxCoords.Y)
                    maxCoords.Y = vecB.Y;
                if (vecB.Z > maxCoords.Z)
                    maxCoords.Z = vecB.Z;
            }
            XRange = (float)Math.Abs(maxCoords.X - minCoords.X);
            YRange = (float)Math.Abs(maxCoords.Y - minCoords.Y);
            // The depth range is doubled here, and zfar is sixteen times it, as for the orthographic
            // camera, so it reaches past the eye at 2.5 ZRange. A raw range of 22 gives ZRange 44
            // and zfar 704.
            ZRange = (float)Math.Abs(maxCoords.Z - minCoords.Z) * 2.0f;

            // create the xfov
            XmlElement xfov = Doc.CreateElement("xfov");
            // The 45-degree field of view is fixed and does not follow the ranges computed above.
            xfov.InnerText = "45.0";

            perspective.AppendChild(xfov);

            XmlElement aspectRatio = Doc.CreateElement("aspect_ratio");
            aspectRatio.InnerText = "1.0";
            perspective.AppendChild(aspectRatio);

            XmlElement znear = Doc.CreateElement("znear");
            znear.InnerText = "1.0";
            perspective.AppendChild(znear);

            XmlElement zfar = Doc.CreateElement("zfar");
            zfar.InnerText = String.Format("{0}", ZRange * 16.0);
            perspective.AppendChild(zfar);
        }

        #endregion

        #region Effect, material & geometry writing

        /// <summary>
        /// Writes a lit phong effect named effectName: ambient is the colour scaled by
        /// reflectivity.Ambient, diffuse is the colour itself, specular is a grey of
        /// reflectivity.Specular and shininess is Focus truncated to a whole number. Red (1, 0, 0)
        /// with Ambient 0.3 and Focus 32.7 gives ambient '0.3 0 0 1.00' and shininess 32; the
        /// colour's own alpha is never written.
        /// </summary>
        void WritePhongEffectForReflectivity(CMReflectivity reflectivity, CMColor color, string effectName)
        {
            XmlElement effect = Doc.CreateElement("effect");
            XmlElement profileCommon = Doc.CreateElement("profile_COMMON");
            XmlElement technique = Doc.CreateElement("technique");
            XmlElement phong = Doc.CreateElement("phong");
            XmlElement ambient = Doc.CreateElement("ambient");
            XmlElement diffuse = Doc.CreateElement("diffuse");
            XmlElement specular = Doc.CreateElement("specular");
            XmlElement shininess = Doc.CreateElement("shininess");
            XmlElement shininessFloat = Doc.CreateElement("float");

            EffectsLibrary.AppendChild(effect);
            effect.Attributes.Append(AttributeWithName("id", effectName));
            effect.AppendChild(profileCommon);
            profileCommon.AppendChild(technique);
            technique.Attributes.Append(AttributeWithName("sid", "COMMON"));
            technique.AppendChild(phong);
            phong.AppendChild(ambient);
            XmlElement areaColor = Doc.CreateElement("color");
            areaColor.InnerText = String.Format("{0} {1} {2} 1.00",
                color.Red * reflectivity.Ambient,
                color.Green * reflectivity.Ambient,
                color.Blue * reflectivity.Ambient);

            ambient.AppendChild(areaColor);
            phong.AppendChild(diffuse);
            areaColor = Doc.CreateElement("color");
            areaColor.InnerText = String.Format("{0} {1} {2} 1.00", color.Red, color.Green, color.Blue);

            diffuse.AppendChild(areaColor);
            phong.AppendChild(specular);
            areaColor = Doc.CreateElement("color");
            areaColor.InnerText = String.Format("{0} {1} {2} 1.00",
                reflectivity.Specular,
                reflectivity.Specular,
                reflectivity.Specular);

            specular.AppendChild(areaColor);

            phong.AppendChild(shininess);
            shininess.AppendChild(shininessFloat);
            shininessFloat.InnerText = String.Format(
                "{0}",
                (long)reflectivity.Focus);
        }

        /// <summary>
        /// Writes an unlit constant effect whose only value is an emission of the colour, so the
        /// surface shows that colour whatever the lights. Bonds that are not rendered, ellipsoid
        /// rings and ellipsoid axes all use it.
        /// </summary>
        void WritePlainEffectForColor(CMColor color, string effectName)
        {
            XmlElement effect = Doc.CreateElement("effect");
            effect.Attributes.Append(AttributeWithName("id", effectName));
            EffectsLibrary.AppendChild(effect);
            XmlElement profileCommon = Doc.CreateElement("profile_COMMON");
            effect.AppendChild(profileCommon);
            XmlElement technique = Doc.CreateElement("technique");
            technique.Attributes.Append(AttributeWithName("sid", "COMMON"));

            profileCommon.AppendChild(technique);
            XmlElement constant = Doc.CreateElement("constant");
            technique.AppendChild(constant);

            XmlElement emission = Doc.CreateElement("emission");
            constant.AppendChild(emission);

            XmlElement emissionColor = Doc.CreateElement("color");
            emissionColor.InnerText = String.Format("{0} {1} {2} 1.00", color.Red, color.Green, color.Blue);
            emission.AppendChild(emissionColor);
        }

        /// <summary>
        /// A material holds only its id and an instance_effect link; the effect must be written
        /// under effectName for that link to resolve.
        /// </summary>
        void WriteMaterialWithName(string materialName, string effectName)
        {
            XmlElement material = Doc.CreateElement("material");
            material.Attributes.Append(AttributeWithName("id", materialName));
            MaterialsLibrary.AppendChild(material);

            XmlElement instanceEffect = Doc.CreateElement("instance_effect");
            instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#{0}", effectName)));
            material.AppendChild(instanceEffect);
        }

        /// <summary>
        /// Writes what this structure's atoms need: the standard sphere once per file, one
        /// segmented sphere for each new signature met in this call, and an effect and material for
        /// each new key.
        /// </summary>
        void WriteAtoms(CMStructure structure)
        {
            // Wireframe models draw no atoms, so neither geometry nor materials are written for
            // them here.
            if (structure.ModelType == CMModelType.kModelTypeWireFrame) return;
            // "AtomGeometry" is written once per file, even when no atom is exported afterwards.
            if (GeometriesLibrary.SelectSingleNode("geometry[@id='AtomGeometry']") == null)
                WriteAtomGeometry(100, null, standardAtomName, false);
            GetAtomsToExport(structure);
            // An empty list still leaves the standard sphere written, as the comment above notes.
            if (AtomsToExport.Count == 0) return;

            // generatedMeshes is local to this call, so it only prevents the same signature being
            // written twice within one structure.
            List<object> generatedMeshes = new List<object>();
            foreach (CMAtom atom in AtomsToExport)
            {
                // The first atom with a new segmented signature keys its material by that
                // signature; later atoms with the same signature, and all plain atoms, key by
                // colour as three F3 values separated by spaces.
                string key = string.Empty;
                string signature = ColorSignature(atom);
                if ((signature != standardAtomName) && !generatedMeshes.Contains(signature))
                {
                    WriteAtomGeometry(0, atom, signature, true);
                    generatedMeshes.Add(signature);
                    key = signature;

                } else
                {
                    key = String.Format("{0:F3} {1:F3} {2:F3}", atom.Color.Red, atom.Color.Green, atom.Color.Blue);
                }

                // Each new key writes an effect and a material under the same number and advances
                // atomMaterial; every caller of this pair passes the same number, so AtomEffect_n
                // and AtomMaterial_n always pair up.
                if (!AtomMaterials.ContainsKey(key))
                {
                    WriteEffectForAtom(atom, atomMaterial);
                    WriteMaterialForAtom(atomMaterial);
                    AtomMaterials[key] = String.Format("AtomMaterial_{0}", atomMaterial);
                    ++atomMaterial;
                }
            }
        }

        /// <summary>
        /// Writes AtomEffect_ID as a phong effect from the atom's reflectivity. Segmented styles
        /// use white as the base colour, leaving the hues to the per-vertex colours, so ambient
        /// becomes a grey of Ambient and diffuse is white; other styles use the atom's colour.
        /// Shininess is Focus in default formatting, not truncated as in
        /// WritePhongEffectForReflectivity.
        /// </summary>
        void WriteEffectForAtom(CMAtom atom, int ID)
        {
            CMReflectivity reflectivity = atom.Reflectivity;
            CMColor color = IsAtomStyleSegmented(atom.SphereStyle) ? new CMColor(1.0,1.0,1.0,1.0) : atom.Color.Clone();
            XmlElement effect = Doc.CreateElement("effect");
            effect.Attributes.Append(AttributeWithName("id", String.Format("AtomEffect_{0}", ID)));
            EffectsLibrary.AppendChild(effect);
            XmlElement profileCommon = Doc.CreateElement("profile_COMMON");
            effect.AppendChild(profileCommon);
            XmlElement technique = Doc.CreateElement("technique");
            technique.Attributes.Append(AttributeWithName("sid", "COMMON"));
            profileCommon.AppendChild(technique);
            XmlElement phong = Doc.CreateElement("phong");
            technique.AppendChild(phong);
            XmlElement ambient = Doc.CreateElement("ambient");
            phong.AppendChild(ambient);
            XmlElement color2 = Doc.CreateElement("color");
            color2.InnerText = String.Format(
                "{0} {1} {2} 1.00", 
                reflectivity.Ambient * color.Red, 
                reflectivity.Ambient * color.Green, 
                reflectivity.Ambient * color.Blue);
            ambient.AppendChild(color2);
            XmlElement diffuse = Doc.CreateElement("diffuse");
            phong.AppendChild(diffuse);
            color2 = Doc.CreateElement("color");
            color2.InnerText = String.Format(
                "{0} {1} {2} 1.00",
                color.Red,
                color.Green,
                color.Blue);
            diffuse.AppendChild(color2);
            XmlElement specular = Doc.CreateElement("specular");
            phong.AppendChild(specular);
            color2 = Doc.CreateElement("color");
            color2.InnerText = String.Format(
                "{0} {1} {2} 1.00",
                reflectivity.Specular,
                reflectivity.Specular,
                reflectivity.Specular);
            specular.AppendChild(color2);

            XmlElement shininess = Doc.CreateElement("shininess");
            phong.AppendChild(shininess);
            XmlElement shininessFloat = Doc.CreateElement("float");
            shininessFloat.InnerText = String.Format(
                "{0}",
                reflectivity.Focus);
            shininess.AppendChild(shininessFloat);
        }

        /// <summary>
        /// Writes AtomMaterial_ID pointing at AtomEffect_ID; the caller writes the effect with the
        /// same number, so the link resolves.
        /// </summary>
        void WriteMaterialForAtom(int ID)
        {
            XmlElement material = Doc.CreateElement("material");
            material.Attributes.Append(AttributeWithName("id", String.Format("AtomMaterial_{0}", ID)));
            MaterialsLibrary.AppendChild(material);

            XmlElement instanceEffect = Doc.CreateElement("instance_effect");
            instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#AtomEffect_{0}", ID)));
            material.AppendChild(instanceEffect);
        }

        /// <summary>
        /// Builds the geometry id for an atom from its sphere style. Segmented styles append one
        /// '_r:g:b:a' entry per band to 'AtomGeometry', in invariant-culture F3 so the id keeps '.'
        /// as its decimal point; every other style returns 'AtomGeometry' itself. The fourth number
        /// of each entry marks where its band ends: running occupancy for pie charts, quarter steps
        /// for beach balls, halves for two-tone.
        /// </summary>
        string ColorSignature(CMAtom atom)
        {
            string sig = "AtomGeometry";
            switch (atom.SphereStyle)
            {
                case CMSphereStyle.kSphereStyleFilledPieChart:
                case CMSphereStyle.kSphereStyleRenderedPieChart:
                    List<CMElement> elements = CMElements.CurrentElements;
                    List<CMSiteOccupant> occs = atom.Occupants;
                    // Falls back to the site's occupants when the atom has none of its own.
                    if ((occs == null) || (occs.Count == 0))
                    {
                        occs = atom.Site.Occupants;
                    }

                    float startAngle = 0f;
                    int index = 0;
                    // Only the first four occupants add entries. The first three end at the
                    // running occupancy and the fourth at 1.0, so occupancies of 0.5 and 0.3 give
                    // ends of 0.500 and 0.800. With no occupants at all the id stays
                    // 'AtomGeometry', the same as an unsegmented atom.
                    foreach (CMSiteOccupant occ in occs)
                    {
                        if (index < 4)
                        {
                            CMColor color = elements.FirstOrDefault(e => e.Symbol.Equals(occ.Symbol)).Color.Clone();
                            color.Alpha = index < 3 ? startAngle + occ.Occupancy : 1.0;

                            sig += String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                            color.Red,
                            color.Green,
                            color.Blue,
                            color.Alpha);
                            startAngle += (float)occ.Occupancy;
                        }
                        ++index;
                    }
                    break;

                // Two-tone: a grey band of 0.8 ending at one half, then the atom's colour through
                // to the end.
                case CMSphereStyle.kSphereStyleFilledTwoTone:
                case CMSphereStyle.kSphereStyleRenderedTwoTone:
                    {
                        sig +=
                        String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                            0.8,
                            0.8,
                            0.8,
                            0.5);
                        sig += String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                            atom.Color.Red,
                            atom.Color.Green,
                            atom.Color.Blue,
                            1.0);
                        break;
                    }
                // Beach ball: four quarters alternating grey and the atom's colour, ending at
                // 0.25, 0.5, 0.75 and 1.0.
                case CMSphereStyle.kSphereStyleRenderedBeachBall:
                case CMSphereStyle.kSphereStyleFilledBeachBall:
                    {
                        sig +=
                            String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                                0.8, 0.8, 0.8, 0.25);
                        sig +=
                            String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                                atom.Color.Red, atom.Color.Green, atom.Color.Blue, 0.5);
                        sig +=
                            String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                                0.8, 0.8, 0.8, 0.75);
                        sig +=
                            String.Format(CultureInfo.InvariantCulture, "_{0:F3}:{1:F3}:{2:F3}:{3:F3}",
                                atom.Color.Red, atom.Color.Green, atom.Color.Blue, 1.0);
                        break;
                    }
                default:
                    {
                        sig = standardAtomName;
                    }
                    break;
            }
            return sig;
        }

        /// <summary>
        /// True for exactly the six styles that ColorSignature segments. The two lists must stay
        /// the same, so that an atom drawn with a segmented mesh also gets the white base effect in
        /// WriteEffectForAtom.
        /// </summary>
        bool IsAtomStyleSegmented(CMSphereStyle style)
        {
            switch(style)
            {
                case CMSphereStyle.kSphereStyleFilledTwoTone:
                case CMSphereStyle.kSphereStyleRenderedTwoTone:
                case CMSphereStyle.kSphereStyleRenderedBeachBall:
                case CMSphereStyle.kSphereStyleFilledBeachBall:
                case CMSphereStyle.kSphereStyleFilledPieChart:
                case CMSphereStyle.kSphereStyleRenderedPieChart:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes one sphere geometry under name: positions, normals, optional per-vertex colours
        /// and one triangle list whose material symbol is '&lt;name&gt;_Material'. Without colours
        /// the mesh comes from GenerateAtomMesh and each triangle corner uses one index for both
        /// position and normal; with colours it comes from the segmented mesh and the triangles
        /// carry a colour index as well.
        /// </summary>
        void WriteAtomGeometry(int detailLevel, CMAtom atom, string name, bool useColors)
        {
            // Segments are still used for any multi-segmented atom: the colors are specified per-vertex
            // instead
            CM3DMeshForExport sphereSegments = useColors? GenerateSegmentedMeshForAtom(atom):GenerateAtomMesh();
            CM3DMeshForExport singleSphere = GenerateAtomMesh();

            XmlElement geometry = Doc.CreateElement("geometry");
            geometry.Attributes.Append(AttributeWithName("id", name));
            GeometriesLibrary.AppendChild(geometry);
            XmlElement mesh = Doc.CreateElement("mesh");
            geometry.AppendChild(mesh);
            XmlElement source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertexSource", name)));
            mesh.AppendChild(source);

            // Vertices is a flat list of x, y, z floats, so the vertex count is a third of its
            // length: 3000 floats give 1000 vertices.
            int vertexCount = sphereSegments.Vertices.Count / 3;

            XmlElement floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertexArray", name)));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount * 3)));
            string verticesString = "";
            for (int i = 0; i < vertexCount; i++)
            {
                float x = sphereSegments.Vertices[i * 3];
                float y = sphereSegments.Vertices[i * 3 + 1];
                float z = sphereSegments.Vertices[i * 3 + 2];
                verticesString += String.Format("{0} {1} {2} ", x, y, z);
            }

            floatArray.InnerText = verticesString;
            source.AppendChild(floatArray);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            XmlElement accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertexArray", name)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            XmlElement paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", String.Format("{0}_normalSource", name)));
            mesh.AppendChild(source);

            floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", String.Format("{0}_normalArray", name)));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount * 3)));
            // The normal array reuses the position text, so each vertex's normal equals its
            // position; for a unit sphere centred at the origin that is the outward unit normal.
            floatArray.InnerText = verticesString;
            source.AppendChild(floatArray);
            techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", String.Format("#{0}_normalArray", name)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);


            if (useColors)
            {
                int colorCount = sphereSegments.Colors.Count;
                source = Doc.CreateElement("source");
                source.Attributes.Append(AttributeWithName("id", String.Format("{0}_colorSource", name)));
                mesh.AppendChild(source);

                floatArray = Doc.CreateElement("float_array");
                floatArray.Attributes.Append(AttributeWithName("id", String.Format("{0}_colorArray", name)));
                // The colour array holds only red, green and blue, three floats per colour, so any
                // alpha in the mesh colours is dropped.
                floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", colorCount * 3)));

                string colors = String.Empty;
                foreach (CMColor color in sphereSegments.Colors)
                {
                    colors += String.Format(CultureInfo.InvariantCulture, "{0:F6} {1:F6} {2:F6} ",
                    color.Red, color.Green, color.Blue);
                }

                floatArray.InnerText = colors;
                source.AppendChild(floatArray);
                techniqueCommon = Doc.CreateElement("technique_common");
                source.AppendChild(techniqueCommon);
                accessor = Doc.CreateElement("accessor");
                accessor.Attributes.Append(AttributeWithName("source", String.Format("#{0}_colorArray", name)));
                accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", colorCount)));
                accessor.Attributes.Append(AttributeWithName("stride", "3"));
                techniqueCommon.AppendChild(accessor);
                paramX = Doc.CreateElement("param");
                paramX.Attributes.Append(AttributeWithName("name", "R"));
                paramX.Attributes.Append(AttributeWithName("type", "float"));
                paramY = Doc.CreateElement("param");
                paramY.Attributes.Append(AttributeWithName("name", "G"));
                paramY.Attributes.Append(AttributeWithName("type", "float"));
                paramZ = Doc.CreateElement("param");
                paramZ.Attributes.Append(AttributeWithName("name", "B"));
                paramZ.Attributes.Append(AttributeWithName("type", "float"));
                accessor.AppendChild(paramX);
                accessor.AppendChild(paramY);
                accessor.AppendChild(paramZ);
            }

            XmlElement vertices = Doc.CreateElement("vertices");
            vertices.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertices", name)));
            mesh.AppendChild(vertices);

            XmlElement input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            input.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertexSource", name)));
            vertices.AppendChild(input);
        
            // Without colours each triangle takes six entries of Indices, with colours nine; 600
            // indices without colours make 100 triangles.
            int segmentTriangleCount = sphereSegments.Indices.Count/(useColors?9:6);

            XmlElement triangles = Doc.CreateElement("triangles");
            triangles.Attributes.Append(AttributeWithName("material", String.Format("{0}_Material", name)));
            triangles.Attributes.Append(AttributeWithName("count", String.Format("{0}", segmentTriangleCount)));
            mesh.AppendChild(triangles);

            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            input.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertices", name)));
            input.Attributes.Append(AttributeWithName("offset", "0"));
            triangles.AppendChild(input);

            // POSITION and NORMAL both read offset 0, so one index per corner selects both, which
            // works because the normal array mirrors the position array.
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
            input.Attributes.Append(AttributeWithName("source", String.Format("#{0}_normalSource", name)));
            input.Attributes.Append(AttributeWithName("offset", "0"));
            triangles.AppendChild(input);

            if (useColors)
            {
                input = Doc.CreateElement("input");
                input.Attributes.Append(AttributeWithName("semantic", "COLOR"));
                input.Attributes.Append(AttributeWithName("source", String.Format("#{0}_colorSource", name)));
                input.Attributes.Append(AttributeWithName("offset", "1"));
                triangles.AppendChild(input);
            }


            XmlElement p = Doc.CreateElement("p");
            string indicesString = "";
            if (!useColors)
            {
                // From each group of six, the even entries 0, 2 and 4 are written as the three
                // corner indices; the odd entries are left out.
                for (int i = 0; i < segmentTriangleCount; i++)
                {
                    int index0 = sphereSegments.Indices[i * 6];
                    int index1 = sphereSegments.Indices[i * 6 + 2];
                    int index2 = sphereSegments.Indices[i * 6 + 4];

                    indicesString +=
                        String.Format("{0} {1} {2}  ",
                            index0, index1, index2);
                }
            } else
            {
                // From each group of nine, entries 0, 2 and 3 are written as corner indices and
                // entries 5, 6 and 8 as colour indices.
                for (int i = 0; i < segmentTriangleCount; i++)
                {
                    int vertex0 = sphereSegments.Indices[i * 9];
                    int vertex1 = sphereSegments.Indices[i * 9 + 2];
                    int vertex2 = sphereSegments.Indices[i * 9 + 3];

                    int color0 = sphereSegments.Indices[i * 9 + 5];
                    int color1 = sphereSegments.Indices[i * 9 + 6];
                    int color2 = sphereSegments.Indices[i * 9 + 8];


                    indicesString +=
                        String.Format("{0} {1} {2} {3} {4} {5}  ",
                            vertex0, vertex1, vertex2, color0, color1, color2);
                }
            }
            
            p.InnerText = indicesString;
            triangles.AppendChild(p);
        }

        /// <summary>
        /// Lists the visible atoms that CanShowAtom allows for the model and then, for polyhedral
        /// models, the host atom of each polyhedron drawn with a translucent-atom style. A host
        /// atom that also passes the first test appears in the list twice.
        /// </summary>
        void GetAtomsToExport(CMStructure structure)
        {
            AtomsToExport = new List<CMAtom>();
            AtomsToExport.AddRange(from a in structure.Atoms where a.Visible && CanShowAtom(a, structure.ModelType) select a);
            if(structure.ModelType == CMModelType.kModelTypePolyhedral)
            {
                AtomsToExport.AddRange(from p in structure.Polyhedra where 
                                       (p.Style == CMPolyStyle.kPolyStyleTranslucentAtom) 
                                       || 
                                       (p.Style == CMPolyStyle.kPolyStyleTranslucentAtomSticks) select p.HostAtom);
            }
        }

        #endregion

        #region Bond writing

        /// <summary>
        /// Writes the shared "BondGeometry" mesh. It is instanced for every bond segment and every
        /// vector shaft, so WriteBonds and WriteVectors both ask for it and only the first call
        /// writes it.
        /// </summary>
        void WriteBondGeometry()
        {
            if (GeometriesLibrary.SelectSingleNode("geometry[@id='BondGeometry']") != null) return;
            int detailLevel = BondDetailLevel;
            CM3DMeshForExport cm3DMeshForExport = GenerateBondMesh();

            XmlElement geometry = Doc.CreateElement("geometry");
            geometry.Attributes.Append(AttributeWithName("id", "BondGeometry"));
            GeometriesLibrary.AppendChild(geometry);
            XmlElement mesh = Doc.CreateElement("mesh");
            geometry.AppendChild(mesh);
            XmlElement source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", "BondGeometry_vertexSource"));
            mesh.AppendChild(source);

            // Here vertexCount is the number of floats, so the float_array count takes it as it is
            // while the loop and the accessor count divide it by three.
            int vertexCount = cm3DMeshForExport.Vertices.Count;

            XmlElement floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", "BondGeometry_vertexArray"));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
            string verticesString = "";
            for (int i = 0; i < vertexCount/3; i++)
            {
                float x = cm3DMeshForExport.Vertices[i * 3];
                float y = cm3DMeshForExport.Vertices[i * 3 + 1];
                float z = cm3DMeshForExport.Vertices[i * 3 + 2];
                verticesString += String.Format("{0} {1} {2} ", x, y, z);
            }

            floatArray.InnerText = verticesString;
            source.AppendChild(floatArray);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            XmlElement accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", "#BondGeometry_vertexArray"));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount/3)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            XmlElement paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", "BondGeometry_normalSource"));
            mesh.AppendChild(source);

            floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", "BondGeometry_normalArray"));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", (detailLevel * 2 + 2)*3)));

            string normalsString = "";
            int normalsCount = cm3DMeshForExport.Normals.Count/3;
            for (int i = 0; i < normalsCount; i++)
            {
                float x = cm3DMeshForExport.Normals[i * 3];
                float y = cm3DMeshForExport.Normals[i * 3 + 1];
                float z = cm3DMeshForExport.Normals[i * 3 + 2];
                normalsString += String.Format("{0} {1} {2}  ", x, y, z);
            }
            floatArray.InnerText = normalsString;

            source.AppendChild(floatArray);
            techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", "#BondGeometry_normalArray"));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", detailLevel * 2 + 2)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            XmlElement vertices = Doc.CreateElement("vertices");
            vertices.Attributes.Append(AttributeWithName("id", "BondGeometry_vertices"));
            mesh.AppendChild(vertices);

            XmlElement input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            input.Attributes.Append(AttributeWithName("source", "#BondGeometry_vertexSource"));
            vertices.AppendChild(input);

            XmlElement triangles = Doc.CreateElement("triangles");
            triangles.Attributes.Append(AttributeWithName("material", "BondGeometry_Material"));
            mesh.AppendChild(triangles);

            // Each triangle corner takes two indices, position at offset 0 and normal at offset 1,
            // matching the pairs written into the p element below.
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            input.Attributes.Append(AttributeWithName("source", "#BondGeometry_vertices"));
            input.Attributes.Append(AttributeWithName("offset", "0"));
            triangles.AppendChild(input);

            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
            input.Attributes.Append(AttributeWithName("source", "#BondGeometry_normalSource"));
            input.Attributes.Append(AttributeWithName("offset", "1"));
            triangles.AppendChild(input);

            XmlElement p = Doc.CreateElement("p");
            string indicesString = "";
            // Six indices per triangle, so a mesh of 480 indices gives 80 triangles; the count
            // attribute is added once that number is known.
            int indicesCount = cm3DMeshForExport.Indices.Count/6;
            for (int i = 0; i < indicesCount; i++)
            {
                int index0 = cm3DMeshForExport.Indices[i * 6];
                int index1 = cm3DMeshForExport.Indices[i * 6 + 1];
                int index2 = cm3DMeshForExport.Indices[i * 6 + 2];
                int index3 = cm3DMeshForExport.Indices[i * 6 + 3];
                int index4 = cm3DMeshForExport.Indices[i * 6 + 4];
                int index5 = cm3DMeshForExport.Indices[i * 6 + 5];
                indicesString +=
                    String.Format("{0} {1} {2} {3} {4} {5}  ",
                        index0,index1,index2,index3,index4,index5);
            }

            triangles.Attributes.Append(AttributeWithName("count", String.Format("{0}", indicesCount)));
            p.InnerText = indicesString;
            triangles.AppendChild(p);
        }

        /// <summary>
        /// Builds the key that decides which bonds share materials: a style letter ('w' for wire,
        /// 'p' for plain, 'r' otherwise) and one F3 colour, or two when BondUsesOneColor is false.
        /// A plain one-colour grey of 0.5 gives 'p0.5000.5000.500'. Colours come from the bonded
        /// atoms when BondUsesAtomColors holds, and from the bond otherwise.
        /// </summary>
        string MaterialKeyForBond(CMBond bond)
        {
            CMColor color1, color2;
            if (BondUsesAtomColors(bond))
            {
                color1 = bond.Atom1.Color;
                color2 = bond.Atom2.Color;
            }
            else
            {
                color1 = bond.Color1;
                color2 = bond.Color2;
            }
            string materialKey;
            char styleIdentifier;
            if (CMGraphicsBondsManager.IsBondStyleWire(bond.Style))
            {
                styleIdentifier = 'w';
            } else 
            {
                if (CMGraphicsBondsManager.IsBondStylePlain(bond.Style))
                    styleIdentifier = 'p';
                else
                {
                    styleIdentifier = 'r';
                }
            } 

            if (BondUsesOneColor(bond))
            {
                materialKey = String.Format("{0}{1:F3}{2:F3}{3:F3}", styleIdentifier, color1.Red, color1.Green, color1.Blue);
            }
            else
            {
                materialKey = String.Format("{0}{1:F3}{2:F3}{3:F3}{4:F3}{5:F3}{6:F3}", styleIdentifier, color1.Red, color1.Green, color1.Blue,
                color2.Red, color2.Green, color2.Blue);
            }
            return materialKey;
        }

        /// <summary>
        /// Writes BondEffect_ID_0 and, for two-colour styles, BondEffect_ID_1. Multi-band styles
        /// take Color1 and Color2, dual-band styles the two atoms' colours, and every other style
        /// Color1 alone. Each effect is phong with the structure's bond reflectivity when the style
        /// is rendered and the model is not wireframe, and a plain emission effect otherwise.
        /// </summary>
        void WriteEffectForBond(CMBond bond, CMStructure structure, int ID)
        {
            CMReflectivity reflectivity = structure.BondReflectivity;

            int targetColors = 0;
            CMColor color1, color2;
            switch (bond.Style)
            {
                case CMBondStyle.kBondStyleRenderedMultiBandCylinder:
                case CMBondStyle.kBondStyleMultiBandLine:
                case CMBondStyle.kBondStyleMultiBandCylinder:
                case CMBondStyle.kBondStyleThinMultiBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder:
                    {
                        color1 = bond.Color1;
                        color2 = bond.Color2;
                        targetColors = 2;
                        break;
                    }
                case CMBondStyle.kBondStyleRenderedDualBandCylinder:
                case CMBondStyle.kBondStyleDualBandLine:
                case CMBondStyle.kBondStyleDualBandCylinder:
                case CMBondStyle.kBondStyleThinDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
                    {
                        color1 = bond.Atom1.Color;
                        color2 = bond.Atom2.Color;
                        targetColors = 2;
                        break;
                    }
                default:
                    {
                        color1 = bond.Color1;
                        color2 = bond.Color1;
                        targetColors = 1;
                        break;
                    }
            }
            for (int i = 0; i < targetColors; ++i)
            {
                CMColor targetColor = (i == 0) ? color1 : color2;
                string effectName = string.Format("BondEffect_{0}_{1}", ID, i);
                if ((structure.ModelType != CMModelType.kModelTypeWireFrame) &&
                    CMGraphicsBondsManager.IsBondStyleRendered(bond.Style))
                    WritePhongEffectForReflectivity(reflectivity, targetColor, effectName);
                else
                    WritePlainEffectForColor(targetColor, effectName);
            }
        }

        /// <summary>
        /// Writes BondMaterial_ID_i for each effect WriteEffectForBond writes. Its two-material
        /// styles are the same ten as the two-colour cases there, and must stay so, since each
        /// material links to BondEffect_ID_i with the same i.
        /// </summary>
        public void WriteMaterialForBond(CMBond bond, int ID)
        {
            int targetMaterials = 0;
            switch (bond.Style)
            {
                case CMBondStyle.kBondStyleRenderedDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedMultiBandCylinder:
                case CMBondStyle.kBondStyleDualBandLine:
                case CMBondStyle.kBondStyleMultiBandLine:
                case CMBondStyle.kBondStyleDualBandCylinder:
                case CMBondStyle.kBondStyleThinDualBandCylinder:
                case CMBondStyle.kBondStyleMultiBandCylinder:
                case CMBondStyle.kBondStyleThinMultiBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder:
                    {
                        targetMaterials = 2;
                        break;
                    }
                default:
                    {
                        targetMaterials = 1;
                        break;
                    }
            }
            for (int i = 0; i < targetMaterials; ++i)
            {
                XmlElement material = Doc.CreateElement("material");
                material.Attributes.Append(AttributeWithName("id", String.Format("BondMaterial_{0}_{1}", ID, i)));
                MaterialsLibrary.AppendChild(material);

                XmlElement instanceEffect = Doc.CreateElement("instance_effect");
                instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#BondEffect_{0}_{1}", ID, i)));
                material.AppendChild(instanceEffect);
            }
        }

        /// <summary>
        /// Keeps the bonds CanShowBond allows for the model, in the structure's own order.
        /// </summary>
        void GetBondsToExport(CMStructure structure)
        {
            BondsToExport = new List<CMBond>();
            BondsToExport.AddRange(
                from b in structure.Bonds where CanShowBond(b, structure.ModelType) select b);
        }

        void ExportBondSegmentWithTransformationMatrix(mat4 transformationMatrix, CMBond bond, CMStructure structure, int segment)
        {
            if (segment == 0)
                bondID++;
            string identifier = string.Format("CMBond_{0}_Segment_{1}", bondID, segment);
            XmlElement node = Doc.CreateElement("node");
            node.Attributes.Append(AttributeWithName("id", identifier));
            node.Attributes.Append(AttributeWithName("name", identifier));
            MainScene.AppendChild(node);

            string transformationString = mat4ToString(transformationMatrix);

            XmlElement transformation = Doc.CreateElement("matrix");
            transformation.Attributes.Append(AttributeWithName("sid", "transform"));
            transformation.InnerText = transformationString;
            node.AppendChild(transformation);

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", "#BondGeometry"));
            node.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            string bondMaterialKey = MaterialKeyForBond(bond);
            string targetMaterial = BondMaterials.ContainsKey(bondMaterialKey) ? BondMaterials[bondMaterialKey] : "";

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", String.Format("BondGeometry_Material")));
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}_{1}", targetMaterial, segment%2)));
            techniqueCommon.AppendChild(instanceMaterial);
        }

        /// <summary>
        /// Writes the bond mesh and one effect and material set for each new MaterialKeyForBond key
        /// in this structure. Space-filling models, and structures with no showable bonds, write
        /// nothing here.
        /// </summary>
        void WriteBonds(CMStructure structure)
        {
            if (structure.ModelType == CMModelType.kModelTypeSpaceFilling) return;
            GetBondsToExport(structure);
            // The bond mesh is written here only when this structure has bonds to show.
            if (BondsToExport.Count > 0)
                WriteBondGeometry();
            if (BondsToExport.Count == 0) return;
            // Sphere-style bonds are drawn with the atom mesh, which WriteAtoms skips for
            // wireframe models.
            if (BondsToExport.Any(b => CMGraphicsBondsManager.IsBondStyleSpheres(b.Style)) &&
                GeometriesLibrary.SelectSingleNode("geometry[@id='AtomGeometry']") == null)
                WriteAtomGeometry(100, null, standardAtomName, false);
            // Numbering goes on from the materials written for earlier structures.
            var bondIndex = BondMaterials.Count;
            foreach (CMBond bond in BondsToExport)
            {
                // Bonds that share a key share BondMaterial_n: the first bond with a key decides
                // the colours of its effects, and later bonds with the same key reuse them.
                string materialKey = MaterialKeyForBond(bond);
                if (!BondMaterials.ContainsKey(materialKey))
                {
                    WriteEffectForBond(bond, structure, bondIndex);
                    WriteMaterialForBond(bond, bondIndex);
                    string targetMaterial = String.Format("BondMaterial_{0}", bondIndex);
                    BondMaterials[materialKey] = targetMaterial;
                    bondIndex++;
                }
            }
        }

        #endregion

        #region Poly writing

        /// <summary>
        /// Writes one material per host colour and one geometry per host-atom fractional signature,
        /// each within the structure.
        /// ExportPolyhedron later reads both dictionaries.
        /// </summary>
        void WritePolyhedra(CMStructure structure)
        {
            if (!(structure.ModelType == CMModelType.kModelTypePolyhedral)) return;
            // Numbering goes on from the geometries and materials written for earlier structures.
            int geometriesAdded = PolyhedronModels.Count;
            int materialsAdded = PolyMaterials.Count;

            foreach (CMPolyhedron poly in structure.Polyhedra)
            {
                // Hidden polyhedra, and styles that PolyStyleHasPoly rejects, get no material or
                // geometry here.
                if (!poly.Visible || !PolyStyleHasPoly(poly.Style)) continue;
                CMColor polyColor = poly.HostAtom.Color;
                string colorKey = String.Format("{0:F3} {1:F3} {2:F3} {3}", polyColor.Red, polyColor.Green, polyColor.Blue, StructuresToExport.IndexOf(structure));
                string material = PolyMaterials.ContainsKey(colorKey) ? PolyMaterials[colorKey] : null;

                if (material == null)
                {
                    string effectName = String.Format("PolyEffect_{0}", materialsAdded);
                    material = String.Format("PolyMaterial_{0}", materialsAdded);
                    
                    WriteEffectForPoly(poly, structure, effectName);
                    // The '_edge' material is written beside the fill material whenever frames are
                    // on, matching the edge effect WriteEffectForPoly writes under the same test.
                    WritePolyMaterialWithEffect(effectName, material, !(structure.PolyFrameStyle == CMPolyFrameStyle.kPolyFrameStyleNone));
                    PolyMaterials[colorKey] = material;
                    ++materialsAdded;
                }

                CMVector hostAtomFracCoords = poly.HostAtom.FracCoordinates.Clone();
                hostAtomFracCoords.X -= (int)hostAtomFracCoords.X;
                hostAtomFracCoords.Y -= (int)hostAtomFracCoords.Y;
                hostAtomFracCoords.Z -= (int)hostAtomFracCoords.Z;

                // Same truncation and format as in ExportPolyhedron; the two signatures must stay
                // identical for the geometry to be found.
                string polyhedronSignature = String.Format("{0:F3}{1:F3}{2:F3} {3}", hostAtomFracCoords.X, hostAtomFracCoords.Y, hostAtomFracCoords.Z, StructuresToExport.IndexOf(structure));
                string polyhedronGeometry = PolyhedronModels.ContainsKey(polyhedronSignature) ? PolyhedronModels[polyhedronSignature] : null;

                if(polyhedronGeometry == null)
                {
                    string geoName = String.Format("Polyhedron_{0}", geometriesAdded);
                    // The geometry is built from the first polyhedron met with this signature;
                    // later ones reuse it and are moved to their own centroids by
                    // ExportPolyhedron.
                    WriteGeometryForPoly(poly, structure, material, geoName, geometriesAdded);
                    PolyhedronModels[polyhedronSignature] = geoName;
                    geometriesAdded++;
                }
            }
        }

        /// <summary>
        /// Writes geometry '&lt;name&gt;Geometry' from GenerateMeshForPoly: positions, normals and
        /// a triangle list whose corners each carry a position index and a normal index. When
        /// frames are drawn it adds a line list over the same positions, built from
        /// GenerateFrameForPoly and bound to the PolyEdgeMaterial symbol.
        /// </summary>
        void WriteGeometryForPoly(CMPolyhedron poly, CMStructure structure, string effect, string name, int index)
        {
            XmlElement geometry = Doc.CreateElement("geometry");
            XmlElement mesh = Doc.CreateElement("mesh");
            XmlElement source = Doc.CreateElement("source");
            XmlElement floatArray = Doc.CreateElement("float_array");
            XmlElement accessor = Doc.CreateElement("accessor");
            XmlElement paramX = Doc.CreateElement("param");
            XmlElement paramY = Doc.CreateElement("param");
            XmlElement paramZ = Doc.CreateElement("param");
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));

            GeometriesLibrary.AppendChild(geometry);
            geometry.Attributes.Append(AttributeWithName("id", String.Format("{0}Geometry", name)));
            geometry.AppendChild(mesh);
            mesh.AppendChild(source);
            source.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertexSource", name)));
            source.AppendChild(floatArray);
            string floatArrayName = String.Format("{0}_vertex_array", name);
            floatArray.Attributes.Append(AttributeWithName("id", floatArrayName));

            string verticesString = "";
            string indicesString = "";
            string indicesString2 = "";
            string normalsString = "";
            int verticesCount = 0;
            int indicesCount2 = 0;
            int indicesCount = 0;
            int normalsCount = 0;

            var polyMesh = GenerateMeshForPoly(poly, structure);
            var polyFrameFaces = GenerateFrameForPoly(poly, structure);

            // The float counts go into the float_array counts as they are, and a third of each
            // into the accessor counts.
            verticesCount = polyMesh.Vertices.Count;
            normalsCount = polyMesh.Normals.Count;
            // Six indices per triangle and two per line: a mesh of 8 triangles has 48 indices, and
            // 12 edges need 24 frame indices.
            indicesCount = polyMesh.Indices.Count / 6;
            indicesCount2 = polyFrameFaces.Indices.Count / 2;

            foreach (float vertex in polyMesh.Vertices)
            {
                verticesString += String.Format("{0} ", vertex);
            }
            foreach (float normal in polyMesh.Normals)
            {
                normalsString += String.Format("{0} ", normal);
            }
            foreach (int meshIndex in polyMesh.Indices)
            {
                indicesString += String.Format("{0} ", meshIndex);
            }
            foreach (int frameIndex in polyFrameFaces.Indices)
            {
                indicesString2 += String.Format("{0} ", frameIndex);
            }
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", verticesCount)));
            floatArray.InnerText = verticesString;
                
            accessor.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertex_array", name)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", verticesCount/3)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);
            source.AppendChild(techniqueCommon);
            techniqueCommon.AppendChild(accessor);

            XmlElement normal_source = Doc.CreateElement("source");
            normal_source.Attributes.Append(AttributeWithName("id", String.Format("{0}_normalSource", name)));
            mesh.AppendChild(normal_source);
            XmlElement normal_array = Doc.CreateElement("float_array");
            normal_array.Attributes.Append(AttributeWithName("id", String.Format("{0}_normalArray", name)));
            normal_array.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount)));
            normal_array.InnerText = normalsString;
            normal_source.AppendChild(normal_array);

            XmlElement techniqueCommon2 = Doc.CreateElement("technique_common");
            normal_source.AppendChild(techniqueCommon2);


            XmlElement accessor2 = Doc.CreateElement("accessor");
            accessor2.Attributes.Append(AttributeWithName("source", String.Format("#{0}_normalArray", name)));
            accessor2.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount/3)));
            accessor2.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon2.AppendChild(accessor2);

            XmlElement paramX2 = Doc.CreateElement("param");
            paramX2.Attributes.Append(AttributeWithName("name", "X"));
            paramX2.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY2 = Doc.CreateElement("param");
            paramY2.Attributes.Append(AttributeWithName("name", "Y"));
            paramY2.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ2 = Doc.CreateElement("param");
            paramZ2.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ2.Attributes.Append(AttributeWithName("type", "float"));
            accessor2.AppendChild(paramX2);
            accessor2.AppendChild(paramY2);
            accessor2.AppendChild(paramZ2);



            XmlElement triangles = Doc.CreateElement("triangles");
            XmlElement triangleInput = Doc.CreateElement("input");
            XmlElement triangleIndex = Doc.CreateElement("p");
            XmlElement vertices = Doc.CreateElement("vertices");
            XmlElement verticesInput = Doc.CreateElement("input");
            vertices.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertices", name)));
            mesh.AppendChild(vertices);
            verticesInput.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            verticesInput.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertexSource", name)));
            vertices.AppendChild(verticesInput);
            mesh.AppendChild(triangles);
            triangles.Attributes.Append(AttributeWithName("count", String.Format("{0}", indicesCount)));
            triangles.Attributes.Append(AttributeWithName("material", "PolyMaterial"));
            triangles.AppendChild(triangleInput);
            triangleInput.Attributes.Append(AttributeWithName("offset", "0"));
            triangleInput.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            triangleInput.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertices", name)));
            triangleInput = Doc.CreateElement("input");
            triangleInput.Attributes.Append(AttributeWithName("offset", "1"));
            triangleInput.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
            triangleInput.Attributes.Append(AttributeWithName("source", String.Format("#{0}_normalSource", name)));
            triangles.AppendChild(triangleInput);
            triangles.AppendChild(triangleIndex);
            triangleIndex.InnerText = indicesString;

            if(structure.PolyFrameStyle != CMPolyFrameStyle.kPolyFrameStyleNone)
            {
                XmlElement lines = Doc.CreateElement("lines");
                lines.Attributes.Append(AttributeWithName("count", String.Format("{0}", indicesCount2)));
                lines.Attributes.Append(AttributeWithName("material", "PolyEdgeMaterial"));
                mesh.AppendChild(lines);
                // Lines read only VERTEX at offset 0, so each frame index picks a position
                // directly.
                XmlElement lineInput = Doc.CreateElement("input");
                lineInput.Attributes.Append(AttributeWithName("offset", "0"));
                lineInput.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
                lineInput.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertices", name)));
                lines.AppendChild(lineInput);
                XmlElement lineIndex = Doc.CreateElement("p");
                lineIndex.InnerText = indicesString2;
                lines.AppendChild(lineIndex);
            }
        }

        /// <summary>
        /// Writes the fill effect from the host atom's colour and the structure's PolyReflectivity,
        /// where each of ambient, diffuse and specular is the colour scaled by its own term. For
        /// any frame style other than none it also writes a second constant effect named
        /// '&lt;effectName&gt;_edge'.
        /// </summary>
        void WriteEffectForPoly(CMPolyhedron poly, CMStructure structure, string effectName)
        {
            XmlElement effect = Doc.CreateElement("effect");
            XmlElement profileCommon = Doc.CreateElement("profile_COMMON");
            XmlElement technique = Doc.CreateElement("technique");
            XmlElement phong = Doc.CreateElement("phong");
            XmlElement ambient = Doc.CreateElement("ambient");
            XmlElement diffuse = Doc.CreateElement("diffuse");
            XmlElement specular = Doc.CreateElement("specular");
            XmlElement shininess = Doc.CreateElement("shininess");
            XmlElement shininessFloat = Doc.CreateElement("float");
            XmlElement opacity = Doc.CreateElement("transparency");
            XmlElement opacityFloat = Doc.CreateElement("float");

            EffectsLibrary.AppendChild(effect);
            effect.Attributes.Append(AttributeWithName("id", effectName));
            effect.AppendChild(profileCommon);
            profileCommon.AppendChild(technique);
            technique.Attributes.Append(AttributeWithName("sid", "COMMON"));
            technique.AppendChild(phong);
            phong.AppendChild(ambient);

            CMColor polyColor = poly.HostAtom.Color;
            CMReflectivity refl = structure.PolyReflectivity;

            XmlElement areaColor = Doc.CreateElement("color");
            areaColor.InnerText = String.Format("{0} {1} {2} 1.00",
                polyColor.Red*refl.Ambient, polyColor.Green* refl.Ambient, polyColor.Blue* refl.Ambient);

            ambient.AppendChild(areaColor);
            phong.AppendChild(diffuse);
            areaColor = Doc.CreateElement("color");
            areaColor.InnerText = String.Format("{0} {1} {2} 1.00", 
                polyColor.Red* refl.Diffuse, polyColor.Green*refl.Diffuse, polyColor.Blue* refl.Diffuse);

            diffuse.AppendChild(areaColor);
            phong.AppendChild(specular);
            areaColor = Doc.CreateElement("color");
            areaColor.InnerText = String.Format("{0} {1} {2} 1.00", 
                polyColor.Red*refl.Specular, polyColor.Green*refl.Specular, polyColor.Blue*refl.Specular);

            specular.AppendChild(areaColor);

            phong.AppendChild(shininess);
            shininess.AppendChild(shininessFloat);
            shininessFloat.InnerText = String.Format(
                "{0}",
                (long)refl.Focus);

            // Translucent styles add a transparency value taken from PolyTranslucency; other
            // styles write no transparency.
            if(((poly.Style == CMPolyStyle.kPolyStyleTranslucentAtom) ||
                (poly.Style == CMPolyStyle.kPolyStyleTranslucentAtomSticks)) ||
                (poly.Style == CMPolyStyle.kPolyStyleTranslucent))
            {
            phong.AppendChild(opacity);
            opacity.AppendChild(opacityFloat);
            opacityFloat.InnerText = String.Format("{0}", structure.PolyTranslucency);
            }
            if (structure.PolyFrameStyle != CMPolyFrameStyle.kPolyFrameStyleNone)
            {
                // Write the edge as a second constant effect
                effect = Doc.CreateElement("effect");
                effect.Attributes.Append(AttributeWithName("id", String.Format("{0}_edge", effectName)));
                EffectsLibrary.AppendChild(effect);
                profileCommon = Doc.CreateElement("profile_COMMON");
                effect.AppendChild(profileCommon);
                technique = Doc.CreateElement("technique");
                technique.Attributes.Append(AttributeWithName("sid", "COMMON"));
                profileCommon.AppendChild(technique);
                XmlElement constant = Doc.CreateElement("constant");
                technique.AppendChild(constant);
                XmlElement emission = Doc.CreateElement("emission");
                constant.AppendChild(emission);
                polyColor = polyColor.Clone();
                // Edge colours: dark is black; light moves halfway to white, so 0.2 becomes 0.6;
                // subtle sums the three channels and, above 0.5, scales each by 0.85, otherwise
                // uses 0.15 times its distance from 1. A grey of 0.1 sums to 0.3 and becomes
                // 0.135; pure red sums to 1 and becomes 0.85, 0, 0. Other frame styles keep the
                // host colour.
                switch (structure.PolyFrameStyle)
                {
                    case CMPolyFrameStyle.kPolyFrameStyleDark:
                        {
                            polyColor.Red = polyColor.Green = polyColor.Blue = 0f;
                            break;
                        }
                    case CMPolyFrameStyle.kPolyFrameStyleLight:
                        {
                            polyColor.Red = 0.5f + polyColor.Red / 2.0f;
                            polyColor.Green = 0.5f + polyColor.Green / 2.0f;
                            polyColor.Blue = 0.5f + polyColor.Blue / 2.0f;
                            break;
                        }
                    case CMPolyFrameStyle.kPolyFrameStyleSubtle:
                        {
                            var intensity = (float)(polyColor.Red + polyColor.Green + polyColor.Blue);
                            polyColor.Red = intensity > 0.5f ? 0.85 * polyColor.Red : 0.15 * (1.0 - polyColor.Red);
                            polyColor.Green = intensity > 0.5f ? 0.85 * polyColor.Green : 0.15 * (1.0 - polyColor.Green);
                            polyColor.Blue = intensity > 0.5f ? 0.85 * polyColor.Blue : 0.15 * (1.0 - polyColor.Blue);
                            break;
                        }
                }
                XmlElement emissionColor = Doc.CreateElement("color");
                emissionColor.InnerText = String.Format("{0} {1} {2} 1.00", polyColor.Red, polyColor.Green, polyColor.Blue);
                emission.AppendChild(emissionColor);
            }
        }

        /// <summary>
        /// Writes the fill material and, when edge is set, '&lt;materialName&gt;_edge' linked to
        /// '&lt;effect&gt;_edge'; that edge effect must exist under that name.
        /// </summary>
        void WritePolyMaterialWithEffect(string effect, string materialName, bool edge)
        {
            XmlElement material = Doc.CreateElement("material");
            material.Attributes.Append(AttributeWithName("id", materialName));
            MaterialsLibrary.AppendChild(material);
            XmlElement instanceEffect = Doc.CreateElement("instance_effect");
            instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#{0}", effect)));
            material.AppendChild(instanceEffect);

            if (edge)
            {
                material = Doc.CreateElement("material");
                material.Attributes.Append(AttributeWithName("id", String.Format("{0}_edge", materialName)));
                MaterialsLibrary.AppendChild(material);
                instanceEffect = Doc.CreateElement("instance_effect");
                instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#{0}_edge", effect)));
                material.AppendChild(instanceEffect);
            }
        }

        #endregion

        #region Ellipsoid writing

        /// <summary>
        /// For every atom in the list, visible or not, writes an atom material for its colour key
        /// if none exists, a ring material for equator styles and the single black axes material
        /// for axis styles. ExportEllipsoid later reads all three keys with direct indexing.
        /// </summary>
        void WriteMaterialsForEllipsoids(IList<CMAtom> ellipsoids, CMStructure structure)
        {
            foreach (CMAtom ellipsoid in ellipsoids)
            {
                string colorKey = String.Format("{0:F3}{1:F3}{2:F3}", ellipsoid.Color.Red, ellipsoid.Color.Green, ellipsoid.Color.Blue);
                if(!AtomMaterials.ContainsKey(colorKey))
                {
                    WriteEffectForAtom(ellipsoid, atomMaterial);
                    WriteMaterialForAtom(atomMaterial);
                    AtomMaterials[colorKey] = String.Format("AtomMaterial_{0}", atomMaterial);
                    atomMaterial++;
                }

                if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveEquators(ellipsoid.EllipsoidStyle))
                {
                    string lineKey;
                    CMColor lineColor = new CMColor(0, 0, 0);
                    // Hollow equatorial styles draw their rings in the atom's colour; other
                    // equator styles draw them black.
                    if ((ellipsoid.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial) ||
                        (ellipsoid.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant))
                    {
                        lineColor = ellipsoid.Color;
                    }
                    lineKey = String.Format("{0:F3}{1:F3}{2:F3}R", lineColor.Red, lineColor.Green, lineColor.Blue);
                    if (!AtomMaterials.ContainsKey(lineKey))
                    {
                        // Ring ids take their number from the count of materials written so far,
                        // so a second ring colour beside the same atom material gets its own id.
                        string ringEffectName = String.Format("EllipsoidRingEffect_{0}", AtomMaterials.Count);
                        string ringMaterialName = String.Format("EllipsoidRingMaterial_{0}", AtomMaterials.Count);
                        WritePlainEffectForColor(lineColor, ringEffectName);
                        WriteMaterialWithName(ringMaterialName, ringEffectName);
                        AtomMaterials[lineKey] = ringMaterialName;
                    }

                }
                if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveAxes(ellipsoid.EllipsoidStyle))
                {
                    string lineKey;
                    CMColor lineColor = new CMColor(0, 0, 0);
                    // The axes key is a fixed string, so one black axes material serves every
                    // ellipsoid in the file.
                    lineKey = "0.000.000.00X";
                    if (!AtomMaterials.ContainsKey(lineKey))
                    {
                        // The number is atomMaterial minus one; the name is only an id and does
                        // not link to that atom material.
                        string ringEffectName = String.Format("EllipsoidAxesEffect_{0}", atomMaterial - 1);
                        string ringMaterialName = String.Format("EllipsoidAxesMaterial_{0}", atomMaterial - 1);
                        WritePlainEffectForColor(lineColor, ringEffectName);
                        WriteMaterialWithName(ringMaterialName, ringEffectName);
                        AtomMaterials[lineKey] = ringMaterialName;
                    }
                }
                
            }
        }

        /// <summary>
        /// Writes one mesh per distinct axis shape and style and, where needed, its ring mesh and
        /// the axis mesh.
        /// </summary>
        void WriteGeometryForEllipsoids(IList<CMAtom> ellipsoids, CMStructure structure)
        {
            // Numbering goes on from the geometries written for earlier structures.
            int ellipsoidGeometriesAdded = EllipsoidModels.Count;
            structure.ApplyOrientationMatrix(structure.OriMat);

            foreach (CMAtom ellipsoid in ellipsoids)
            {
                // Ellipsoids plotted as spheres, and hidden ones, get no ellipsoid geometry here.
                if (ellipsoid.PlotEllipsoidAsSphere || !ellipsoid.Visible)
                    continue;
                // Axes are drawn with the unit cell segment mesh, which crystals write too.
                if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveAxes(ellipsoid.EllipsoidStyle))
                    WriteUnitCellGeometryForCrystal(structure as CMCrystal);
                
                CMMatrix orthoAxes = ellipsoid.OrthoAxes;
                CMVector vec1 = new CMVector();
                CMVector vec2 = new CMVector();
                CMVector vec3 = new CMVector();
                // Each row of OrthoAxes is read as a point; minus the atom's position it becomes
                // an axis relative to the centre, so two ellipsoids of equal shape at different
                // places give the same key.
                for (int i = 0; i < 3; i++)
                {
                    vec1[i] = orthoAxes[0][i];
                    vec2[i] = orthoAxes[1][i];
                    vec3[i] = orthoAxes[2][i];
                }

                CMVector ellipsoidCoordinates = ellipsoid.OrthoCoordinates;
                vec1 = CMVectorMath.SubtractVector(vec1, ellipsoidCoordinates);
                vec2 = CMVectorMath.SubtractVector(vec2, ellipsoidCoordinates);
                vec3 = CMVectorMath.SubtractVector(vec3, ellipsoidCoordinates);
                var ellipsoidMatrix = new CMMatrix(vec1, vec2, vec3);

                // Nine F3 components and the style, which decides the cut-out and the ring.
                // Ellipsoids equal to 3 decimals in one style share one geometry.
                // ExportEllipsoid builds the same key, and the two must stay identical.
                string ellipsoidKey = String.Format(
                    "{0:F3}{1:F3}{2:F3}{3:F3}{4:F3}{5:F3}{6:F3}{7:F3}{8:F3}{9}",
                    ellipsoidMatrix[0][0],
                    ellipsoidMatrix[1][0],
                    ellipsoidMatrix[2][0],
                    ellipsoidMatrix[0][1],
                    ellipsoidMatrix[1][1],
                    ellipsoidMatrix[2][1],
                    ellipsoidMatrix[0][2],
                    ellipsoidMatrix[1][2],
                    ellipsoidMatrix[2][2],
                    ellipsoid.EllipsoidStyle);

                string ellipsoidModel = EllipsoidModels.ContainsKey(ellipsoidKey) ? EllipsoidModels[ellipsoidKey] : null;
                if (ellipsoidModel == null)
                {
                    XmlElement geometry = Doc.CreateElement("geometry");
                    string geoName = String.Format("EllipsoidGeometry_{0}", ellipsoidGeometriesAdded);
                    geometry.Attributes.Append(AttributeWithName("id", geoName));
                    GeometriesLibrary.AppendChild(geometry);
                    XmlElement mesh = Doc.CreateElement("mesh");
                    geometry.AppendChild(mesh);
                    string verticesString = "";
                    string indicesString = "";
                    string normalsString = "";
                    // Indices come in groups of six per triangle, position and normal indices at
                    // offsets 0 and 1, and a third of each float list gives the vertex and normal
                    // counts.
                    var ellipsoidMesh = GenerateEllipsoidMesh(ellipsoid, structure, SphereDetailLevel);
                    int vertexCount = ellipsoidMesh.Vertices.Count / 3;
                    foreach (float vertex in ellipsoidMesh.Vertices)
                    {
                        verticesString += String.Format("{0} ", vertex);
                    }
                    int indicesCount = ellipsoidMesh.Indices.Count / 6;
                    foreach (int index in ellipsoidMesh.Indices)
                    {
                        indicesString += String.Format("{0} ", index);
                    }
                    int normalsCount = ellipsoidMesh.Normals.Count / 3;
                    foreach (float normal in ellipsoidMesh.Normals)
                    {
                        normalsString += String.Format("{0} ", normal);
                    }

                    var source = Doc.CreateElement("source");
                    var floatArray = Doc.CreateElement("float_array");
                    var accessor = Doc.CreateElement("accessor");
                    var paramX = Doc.CreateElement("param");
                    var paramY = Doc.CreateElement("param");
                    var paramZ = Doc.CreateElement("param");
                    var techniqueCommon = Doc.CreateElement("technique_common");

                    source.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_vertexSource",ellipsoidGeometriesAdded)));
                    mesh.AppendChild(source);
                    floatArray.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_vertexArray",ellipsoidGeometriesAdded)));
                    floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount * 3)));
                    floatArray.InnerText = verticesString;
                    source.AppendChild(floatArray);
                    source.AppendChild(techniqueCommon);
                    accessor.Attributes.Append(AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_vertexArray",ellipsoidGeometriesAdded)));
                    accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
                    accessor.Attributes.Append(AttributeWithName("stride", "3"));
                    paramX.Attributes.Append(AttributeWithName("name", "X"));
                    paramX.Attributes.Append(AttributeWithName("type", "float"));
                    paramY.Attributes.Append(AttributeWithName("name", "Y"));
                    paramY.Attributes.Append(AttributeWithName("type", "float"));
                    paramZ.Attributes.Append(AttributeWithName("name", "Z"));
                    paramZ.Attributes.Append(AttributeWithName("type", "float"));
                    techniqueCommon.AppendChild(accessor);
                    accessor.AppendChild(paramX);
                    accessor.AppendChild(paramY);
                    accessor.AppendChild(paramZ);

                    source = Doc.CreateElement("source");
                    floatArray = Doc.CreateElement("float_array");
                    accessor = Doc.CreateElement("accessor");
                    paramX = Doc.CreateElement("param");
                    paramY = Doc.CreateElement("param");
                    paramZ = Doc.CreateElement("param");
                    techniqueCommon = Doc.CreateElement("technique_common");
                    source.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_normalSource",ellipsoidGeometriesAdded)));
                    mesh.AppendChild(source);
                    floatArray.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_normalArray",ellipsoidGeometriesAdded)));
                    floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount * 3)));
                    floatArray.InnerText = normalsString;
                    source.AppendChild(floatArray);
                    source.AppendChild(techniqueCommon);
                    accessor.Attributes.Append(AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_normalArray", ellipsoidGeometriesAdded)));
                    accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount)));
                    accessor.Attributes.Append(AttributeWithName("stride", "3"));
                    paramX.Attributes.Append(AttributeWithName("name", "X"));
                    paramX.Attributes.Append(AttributeWithName("type", "float"));
                    paramY.Attributes.Append(AttributeWithName("name", "Y"));
                    paramY.Attributes.Append(AttributeWithName("type", "float"));
                    paramZ.Attributes.Append(AttributeWithName("name", "Z"));
                    paramZ.Attributes.Append(AttributeWithName("type", "float"));
                    techniqueCommon.AppendChild(accessor);
                    accessor.AppendChild(paramX);
                    accessor.AppendChild(paramY);
                    accessor.AppendChild(paramZ);

                    XmlElement vertices = Doc.CreateElement("vertices");
                    vertices.Attributes.Append(
                        AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_vertices", ellipsoidGeometriesAdded)));
                    mesh.AppendChild(vertices);
                    var input = Doc.CreateElement("input");
                    input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
                    input.Attributes.Append(
                        AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_vertexSource", ellipsoidGeometriesAdded)));
                    vertices.AppendChild(input);
                    var triangles = Doc.CreateElement("triangles");
                    // The material symbol is '<geometry id>_Material', which ExportEllipsoid binds
                    // by the same pattern.
                    triangles.Attributes.Append(AttributeWithName("material", String.Format("EllipsoidGeometry_{0}_Material",ellipsoidGeometriesAdded)));
                    triangles.Attributes.Append(AttributeWithName("count", String.Format("{0}", indicesCount)));
                    mesh.AppendChild(triangles);
                    input = Doc.CreateElement("input");
                    input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
                    input.Attributes.Append(AttributeWithName("offset", "0"));
                    input.Attributes.Append(
                        AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_vertices",ellipsoidGeometriesAdded)));
                    triangles.AppendChild(input);
                    input = Doc.CreateElement("input");
                    input.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
                    input.Attributes.Append(AttributeWithName("offset", "1"));
                    input.Attributes.Append(
                        AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_normalSource",ellipsoidGeometriesAdded)));
                    triangles.AppendChild(input);
                    var p = Doc.CreateElement("p");
                    p.InnerText = indicesString;
                    triangles.AppendChild(p);
                    EllipsoidModels[ellipsoidKey] = geoName;

                    // If the ellipsoid style has equators, write it
                    if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveEquators(ellipsoid.EllipsoidStyle))
                    {
                        // The ring takes this geometry's number, 'EllipsoidGeometry_n_Ring'. As
                        // the style is part of the key, any later reuse of this geometry for an
                        // equator style finds its ring already written.
                        WriteRingGeometryForEllipsoid(ellipsoid, structure, ellipsoidGeometriesAdded);
                    }
                    ellipsoidGeometriesAdded++;
                }
            }
        }

        /// <summary>
        /// Writes 'EllipsoidGeometry_ID_Ring' from GenerateEllipsoidEquators, laid out like the
        /// ellipsoid mesh, with triangles bound to the symbol 'EllipsoidGeometry_ID_Ring_Material'
        /// that ExportEllipsoid uses.
        /// </summary>
        void WriteRingGeometryForEllipsoid(CMAtom ellipsoid, CMStructure structure, int ID)
        {
            CM3DMeshForExport equatorPoints = GenerateEllipsoidEquators(ellipsoid, structure, SphereDetailLevel);
            XmlElement geometry = Doc.CreateElement("geometry");
            geometry.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_Ring", ID)));
            GeometriesLibrary.AppendChild(geometry);
            XmlElement mesh = Doc.CreateElement("mesh");
            geometry.AppendChild(mesh);
            XmlElement source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_Ring_vertexSource", ID)));
            mesh.AppendChild(source);

            int vertexCount = equatorPoints.Vertices.Count / 3;

            string verticesString = "";
            foreach (float vertex in equatorPoints.Vertices)
            {
                verticesString += String.Format("{0} ", vertex);
            }
            XmlElement floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_Ring_vertexArray", ID)));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount * 3)));
            floatArray.InnerText = verticesString;
            source.AppendChild(floatArray);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            XmlElement accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(
                AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_Ring_vertexArray", ID)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            XmlElement paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_Ring_normalSource", ID)));
            mesh.AppendChild(source);
            int normalsCount = equatorPoints.Normals.Count/3;
            string normalsString = "";
            foreach (float normal in equatorPoints.Normals)
            {
                normalsString += String.Format("{0} ", normal);
            }
            floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_Ring_normalArray", ID)));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount * 3)));
            floatArray.InnerText = normalsString;
            source.AppendChild(floatArray);
            techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            
            accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(
                AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_Ring_normalArray", ID)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            int indicesCount = equatorPoints.Indices.Count/ 6;
            string indicesString = "";
            foreach (int index in equatorPoints.Indices)
            {
                indicesString += String.Format("{0} ", index);
            }
            XmlElement vertices = Doc.CreateElement("vertices");
            vertices.Attributes.Append(AttributeWithName("id", String.Format("EllipsoidGeometry_{0}_Ring_vertices", ID)));
            mesh.AppendChild(vertices);
            XmlElement input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            input.Attributes.Append(
                AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_Ring_vertexSource", ID)));
            vertices.AppendChild(input);
            XmlElement triangles = Doc.CreateElement("triangles");
            triangles.Attributes.Append(AttributeWithName("count", String.Format("{0}", indicesCount)));
            triangles.Attributes.Append(
                AttributeWithName("material", String.Format("EllipsoidGeometry_{0}_Ring_Material", ID)));
            mesh.AppendChild(triangles);
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            input.Attributes.Append(AttributeWithName("offset", "0"));
            input.Attributes.Append(
                AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_Ring_vertices", ID)));
            triangles.AppendChild(input);
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
            input.Attributes.Append(AttributeWithName("offset", "1"));
            input.Attributes.Append(
                AttributeWithName("source", String.Format("#EllipsoidGeometry_{0}_Ring_normalSource", ID)));
            triangles.AppendChild(input);
            XmlElement p = Doc.CreateElement("p");
            p.InnerText = indicesString;
            triangles.AppendChild(p);
        }

        List<float> GetPrincipalEllipse(CMStructure structure, CMVector pointA, CMVector pointB, CMVector centre)
        {
            double f, g, t, x, y, cosT, sinT, a, b;
            CMVector srcA = CMVectorMath.SubtractVector(pointA, centre);
            CMVector srcB = CMVectorMath.SubtractVector(pointB, centre);

            a = srcA.Magnitude();
            f = a * a;
            b = srcB.Magnitude();
            g = b * b;

            uint n;
            uint m = a > b ? (uint)(a * structure.PlotSpecs.Scale) : (uint)(b * structure.PlotSpecs.Scale);
            n = m * 4;
            if (n == 0) return null;

            CMVector[] p = new CMVector[n];
            t = 2 * Math.PI / n; /* n = number of subdivisions around ellipse */
            p[0] = pointA;
            p[n / 4] = pointB;
            p[n / 2] = CMVectorMath.SubtractVector(centre, srcA);
            p[3 * n / 4] = CMVectorMath.SubtractVector(centre, srcB);
            y = 0.0;
            for (m = 1; m < n / 4; ++m)
            {
                y += t;
                sinT = Math.Sin(y);
                cosT = Math.Cos(y);
                x = 1.0 / Math.Sqrt((cosT * cosT / f) + (sinT * sinT / g));
                CMVector vecA = CMVectorMath.CopyWithScale(srcA, x * cosT / a);
                CMVector vecB = CMVectorMath.CopyWithScale(srcB, x * sinT / b);
                p[m] = CMVectorMath.Add(centre, vecA);
                p[m] = CMVectorMath.Add(p[m], vecB);

                p[m + n / 2] = CMVectorMath.SubtractVector(centre, vecA);
                p[m + n / 2] = CMVectorMath.SubtractVector(p[m + n / 2], vecB);
                p[n - m] = CMVectorMath.Add(centre, vecA);
                p[n - m] = CMVectorMath.SubtractVector(p[n - m], vecB);
                p[n / 2 - m] = CMVectorMath.SubtractVector(centre, vecA);
                p[n / 2 - m] = CMVectorMath.SubtractVector(p[n / 2 - m], vecB);
            }

            List<float> ellipseVertices = new List<float>();

            for(m = 0; m < n; m++)
            {
                ellipseVertices.Add((float)(p[m].X-centre.X));
                ellipseVertices.Add((float)(p[m].Y-centre.Y));
                ellipseVertices.Add((float)(p[m].Z-centre.Z));
            }
            return ellipseVertices;
        }

        void WriteEllipsoids(CMStructure structure)
        {
            // Geometry is written before materials; both take every atom of the structure, and the
            // materials step reads no geometry, so this order only sets the order of library
            // entries.
            WriteGeometryForEllipsoids(structure.Atoms, structure);
            WriteMaterialsForEllipsoids(structure.Atoms, structure);
        }

        /// <summary>
        /// Appends a CMThermalEllipsoid_n group holding the ellipsoid mesh node, a ring node for
        /// equator styles and an axes node for axis styles. The mesh key is rebuilt exactly as in
        /// WriteGeometryForEllipsoids; with no stored geometry a console message is written and the
        /// method returns before adding any node or advancing ellipsoidID.
        /// </summary>
        protected override void ExportEllipsoid(CMAtom atom, CMStructure structure)
        {
            CMVector structurePlotCentre = structure.PlotCentre;
            CMMatrix orthoAxes = atom.OrthoAxes;
            CMVector vec1 = new CMVector();
            CMVector vec2 = new CMVector();
            CMVector vec3 = new CMVector();
            for (int i = 0; i < 3; i++)
            {
                vec1[i] = orthoAxes[0][i];
                vec2[i] = orthoAxes[1][i];
                vec3[i] = orthoAxes[2][i];
            }
            CMVector atomCoordinates = atom.OrthoCoordinates;
            vec1 = CMVectorMath.SubtractVector(vec1, atomCoordinates);
            vec2 = CMVectorMath.SubtractVector(vec2, atomCoordinates);
            vec3 = CMVectorMath.SubtractVector(vec3, atomCoordinates);
            var ellipsoidMatrix = new CMMatrix(vec1, vec2, vec3);

            string ellipsoidKey = String.Format(
                    "{0:F3}{1:F3}{2:F3}{3:F3}{4:F3}{5:F3}{6:F3}{7:F3}{8:F3}{9}",
                    ellipsoidMatrix[0][0],
                    ellipsoidMatrix[1][0],
                    ellipsoidMatrix[2][0],
                    ellipsoidMatrix[0][1],
                    ellipsoidMatrix[1][1],
                    ellipsoidMatrix[2][1],
                    ellipsoidMatrix[0][2],
                    ellipsoidMatrix[1][2],
                    ellipsoidMatrix[2][2],
                    atom.EllipsoidStyle);

            string ellipsoidModel = EllipsoidModels.ContainsKey(ellipsoidKey) ? EllipsoidModels[ellipsoidKey] : null;
            if(ellipsoidModel == null)
            {
                Console.WriteLine("Couldn't find appropriate geometry for ellipsoid!");
                return;
            }

            XmlElement node = Doc.CreateElement("node");
            node.Attributes.Append(AttributeWithName("id", String.Format("CMThermalEllipsoid_{0}", ellipsoidID)));
            MainScene.AppendChild(node);

            var ellipsoidNode = Doc.CreateElement("node");
            var ellipsoidNodeId = String.Format("CMEllipsoid_{0}", ellipsoidID);
            ellipsoidNode.Attributes.Append(AttributeWithName("id", ellipsoidNodeId));
            ellipsoidNode.Attributes.Append(AttributeWithName("name", ellipsoidNodeId));
            node.AppendChild(ellipsoidNode);
            var ellipsoidTranslation = atom.OrthoCoordinates;
            ellipsoidTranslation = CMVectorMath.SubtractVector(ellipsoidTranslation, structurePlotCentre);
            mat4 translationMatrix = glm.translate(
                    mat4.identity(),
            new vec3((float)ellipsoidTranslation.X, (float)ellipsoidTranslation.Y, (float)ellipsoidTranslation.Z));
            // The mesh node gets a translation-only matrix; the shape comes from the stored
            // geometry, whose key includes the axes.
            var transform = Doc.CreateElement("matrix");
            transform.Attributes.Append(AttributeWithName("sid", "transform"));
            transform.InnerText = mat4ToString(translationMatrix);
            ellipsoidNode.AppendChild(transform);
            var instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", String.Format("#{0}", ellipsoidModel)));
            ellipsoidNode.AppendChild(instanceGeometry);
            var bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            var techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);
            string colorKey = String.Format("{0:F3}{1:F3}{2:F3}", atom.Color.Red, atom.Color.Green, atom.Color.Blue);
            // Direct indexing: the colour key must have been stored by WriteMaterialsForEllipsoids
            // or ExportAtom, both of which use this form.
            string colorMaterial = AtomMaterials[colorKey];
            var instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", String.Format("{0}_Material", ellipsoidModel)));
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}", colorMaterial)));
            techniqueCommon.AppendChild(instanceMaterial);

            // Write equators, if needed
            if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveEquators(atom.EllipsoidStyle))
            {
                var ringNode = Doc.CreateElement("node");
                ringNode.Attributes.Append(AttributeWithName("id", String.Format("CMEllipsoidEquatorialLines_{0}", ellipsoidID)));
                node.AppendChild(ringNode);
                transform = Doc.CreateElement("translate");
                // The ring is placed with a translate element carrying the same offset, rounded to
                // three decimals.
                transform.InnerText = String.Format(
                    "{0:F3} {1:F3} {2:F3}", 
                    ellipsoidTranslation.X, 
                    ellipsoidTranslation.Y, 
                    ellipsoidTranslation.Z);
                ringNode.AppendChild(transform);

                instanceGeometry = Doc.CreateElement("instance_geometry");
                instanceGeometry.Attributes.Append(AttributeWithName("url", String.Format("#{0}_Ring", ellipsoidModel)));
                ringNode.AppendChild(instanceGeometry);
                bindMaterial = Doc.CreateElement("bind_material");
                instanceGeometry.AppendChild(bindMaterial);
                techniqueCommon = Doc.CreateElement("technique_common");
                bindMaterial.AppendChild(techniqueCommon);
                CMColor lineColor = new CMColor(0, 0, 0);
                if ((atom.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial) ||
                    (atom.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant))
                {
                    lineColor = atom.Color;
                }
                // Rebuilds the ring key the way WriteMaterialsForEllipsoids did, including the
                // hollow-style colour rule above.
                string lineKey = String.Format("{0:F3}{1:F3}{2:F3}R", lineColor.Red, lineColor.Green, lineColor.Blue);
                string lineMaterial = AtomMaterials[lineKey];
                instanceMaterial = Doc.CreateElement("instance_material");
                instanceMaterial.Attributes.Append(AttributeWithName("symbol", String.Format("{0}_Ring_Material", ellipsoidModel)));
                instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}", lineMaterial)));
                techniqueCommon.AppendChild(instanceMaterial);
            }
            if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveAxes(atom.EllipsoidStyle))
            {
                var axesNode = Doc.CreateElement("node");
                axesNode.Attributes.Append(AttributeWithName("id", String.Format("CMEllipsoidAxes_{0}", ellipsoidID)));
                node.AppendChild(axesNode);
                AddAxesForEllipsoid(atom, structure, ellipsoidID, axesNode);
            }
            ++ellipsoidID;
        }

        void ExportEquatorsForEllipsoid(CMAtom ellipsoid, CMStructure structure)
        {
        }

       

        /// <summary>
        /// Draws the six half-axes, each principal axis and its opposite, as thin pieces of the
        /// unit cell segment mesh under element. A half-axis with positive Z is one solid piece;
        /// any other is cut into eight slots of which only the even ones are drawn, giving four
        /// dashes.
        /// </summary>
        void AddAxesForEllipsoid(CMAtom ellipsoid, CMStructure structure, int ID, XmlElement element)
        {
            CMVector[] axes = new CMVector[6];
            CMMatrix axisMatrix = ellipsoid.OrthoAxes;
            CMVector ellipseCentre = ellipsoid.OrthoCoordinates;
            CMVector plotCentre = structure.PlotCentre;
            var yUnitAxis = new CMVector(0,1,0);

            for (int i = 0; i < 3; i++)
            {
                axes[i] = new CMVector();
                axes[i].X = axisMatrix[i][0]-ellipseCentre.X;
                axes[i].Y = axisMatrix[i][1]-ellipseCentre.Y;
                axes[i].Z = axisMatrix[i][2]-ellipseCentre.Z;
            }
            axes[3] = CMVectorMath.CopyWithScale(axes[0], -1);
            axes[4] = CMVectorMath.CopyWithScale(axes[1], -1);
            axes[5] = CMVectorMath.CopyWithScale(axes[2], -1);

            mat4 ellipsoidTranslation = glm.translate(mat4.identity(),
                new vec3((float)(ellipseCentre.X - plotCentre.X), (float)(ellipseCentre.Y - plotCentre.Y), (float)(ellipseCentre.Z - plotCentre.Z)));

            for (int i = 0; i < 6; i++)
            {
                int numAxisSegments = axes[i].Z > 0.0 ? 1 : 8;
                // Rotation axis and angle carry +Y onto the half-axis: the axis is Y × direction,
                // the angle is acos of the direction's Y component over its length.
                var cross = CMVectorMath.Cross(yUnitAxis, axes[i]);
                CMVectorMath.NormalizeInPlace(cross);
                float angle = (float)Math.Acos((axes[i].Y/axes[i].Magnitude()));
                mat4 axisRotation = glm.rotate(
                    angle, 
                    new vec3((float)cross.X,(float)cross.Y,(float)cross.Z));
                // With length 2 and eight slots each piece is 2 / 8 × 0.99 = 0.2475 long, and
                // pieces 0, 2, 4 and 6 start at 0, 0.495, 0.99 and 1.485 along the axis.
                float lengthSegmentScale = (float)axes[i].Magnitude()/numAxisSegments;
                lengthSegmentScale *= 0.99f;
                for (int j = 0; j < numAxisSegments; j++)
                {
                    if ((j % 2) == 0)
                    {
                        XmlElement axisSegment = Doc.CreateElement("node");
                        axisSegment.Attributes.Append(
                            AttributeWithName("id", String.Format("CMEllipsoidAxes_{0}_Axis_{1}_Part_{2}", ID, i, j)));
                        element.AppendChild(axisSegment);
                        XmlElement transform = Doc.CreateElement("matrix");
                        transform.Attributes.Append(AttributeWithName("sid", "transform"));
                        mat4 scaling = glm.scale(mat4.identity(),
                            new vec3(0.003f, lengthSegmentScale, 0.003f));
                        mat4 translation = glm.translate(mat4.identity(),
                            new vec3(0.0f, lengthSegmentScale * j, 0.0f));
                        // The rod is thinned and stretched first, moved along Y to its slot,
                        // rotated onto the half-axis, then moved to the ellipsoid's centre
                        // relative to the plot centre.
                        mat4 transformation = axisRotation * (translation*scaling);
                        transformation = ellipsoidTranslation * transformation;
                        string transformString = mat4ToString(transformation);
                        transform.InnerText = transformString;
                        axisSegment.AppendChild(transform);

                        XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
                        instanceGeometry.Attributes.Append(
                            AttributeWithName("url", "#UnitCellSectionGeometry"));
                        // Reuses the unit cell segment mesh, which WriteGeometryForEllipsoids has
                        // written for molecules too.
                        axisSegment.AppendChild(instanceGeometry);
                        XmlElement bindMaterial = Doc.CreateElement("bind_material");
                        instanceGeometry.AppendChild(bindMaterial);
                        XmlElement techniqueCommon = Doc.CreateElement("technique_common");
                        bindMaterial.AppendChild(techniqueCommon);

                        // The fixed axes key from WriteMaterialsForEllipsoids; a missing entry
                        // throws KeyNotFoundException.
                        string colorKey = "0.000.000.00X";
                        string colorMaterial = AtomMaterials[colorKey];
                        XmlElement instanceMaterial = Doc.CreateElement("instance_material");
                        instanceMaterial.Attributes.Append(AttributeWithName("symbol", "UnitCellMaterial"));
                        instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#{0}", colorMaterial)));
                        techniqueCommon.AppendChild(instanceMaterial);
                    }
                }
            }
        }

        #endregion

        #region Lights

        /// <summary>
        /// Writes library entries for up to four directional lights: a backlight at half the first
        /// intensity, the first light, and a second and third only when their spotlight flags are
        /// set. Each colour is a grey of its intensity with two decimals.
        /// </summary>
        void AddLightsForPlotSpecs(CMPlotSpecs plotSpecs)
        {
            XmlElement backLight = Doc.CreateElement("light");
            backLight.Attributes.Append(AttributeWithName("id", "CMDirectionalBacklight"));
            LightsLibrary.AppendChild(backLight);

            var backTech = Doc.CreateElement("technique_common");
            backLight.AppendChild(backTech);

            var backDirection = Doc.CreateElement("directional");
            backTech.AppendChild(backDirection);

            var backColor = Doc.CreateElement("color");
            backColor.InnerText = String.Format(
                "{0:F2} {1:F2} {2:F2}", 
                plotSpecs.PointIntensity1*kAmbientMultiplier, 
                plotSpecs.PointIntensity1*kAmbientMultiplier, 
                plotSpecs.PointIntensity1*kAmbientMultiplier);
            backDirection.AppendChild(backColor);

            XmlElement dirLight = Doc.CreateElement("light");
            dirLight.Attributes.Append(AttributeWithName("id", "CMDirectionalLightOne"));
            LightsLibrary.AppendChild(dirLight);

            var dirTech = Doc.CreateElement("technique_common");
            dirLight.AppendChild(dirTech);

            var dirDirection = Doc.CreateElement("directional");
            dirTech.AppendChild(dirDirection);

            var dirColor = Doc.CreateElement("color");
            dirColor.InnerText = String.Format("{0:F2} {1:F2} {2:F2}", plotSpecs.PointIntensity1, plotSpecs.PointIntensity1, plotSpecs.PointIntensity1);
            dirDirection.AppendChild(dirColor);

            if (plotSpecs.UseSpotlight2)
            {
                XmlElement dirLight2 = Doc.CreateElement("light");
                dirLight2.Attributes.Append(AttributeWithName("id", "CMDirectionalLightTwo"));
                LightsLibrary.AppendChild(dirLight2);
                dirTech = Doc.CreateElement("technique_common");
                dirLight2.AppendChild(dirTech);
                dirDirection = Doc.CreateElement("directional");
                dirTech.AppendChild(dirDirection);
                dirColor = Doc.CreateElement("color");
                dirColor.InnerText = String.Format(
                    "{0:F2} {1:F2} {2:F2}", 
                    plotSpecs.PointIntensity2, 
                    plotSpecs.PointIntensity2, 
                    plotSpecs.PointIntensity2);

                dirDirection.AppendChild(dirColor);
            }
            if (plotSpecs.UseSpotlight3)
            {
                XmlElement dirLight3 = Doc.CreateElement("light");
                dirLight3.Attributes.Append(AttributeWithName("id", "CMDirectionalLightThree"));
                LightsLibrary.AppendChild(dirLight3);

                dirTech = Doc.CreateElement("technique_common");
                dirLight3.AppendChild(dirTech);

                dirDirection = Doc.CreateElement("directional");
                dirTech.AppendChild(dirDirection);

                dirColor = Doc.CreateElement("color");
                dirColor.InnerText = String.Format("{0:F2} {1:F2} {2:F2}", plotSpecs.PointIntensity3, plotSpecs.PointIntensity3, plotSpecs.PointIntensity3);
                dirDirection.AppendChild(dirColor);
            }
        }

        /// <summary>
        /// Places a node for each light that AddLightsForPlotSpecs wrote, using the same flag
        /// tests, at a distance of ZRange from the origin.
        /// </summary>
        void AddLightsToVisualScene(XmlElement visualScene, CMPlotSpecs plotSpecs, XmlElement camera)
        {
            var lightSceneElement = Doc.CreateElement("node");
            lightSceneElement.Attributes.Append(AttributeWithName("name", "DirectionalLightOne"));
            visualScene.AppendChild(lightSceneElement);

            vec3 forwardVector = new vec3(0.0f, 0.0f, 1.0f);

            var lightDirection = plotSpecs.LightDirection1;
            var lightVector = new vec3((float)lightDirection.X, (float)lightDirection.Y, (float)lightDirection.Z);
            lightVector = glm.normalize(lightVector);
            var crossVector = glm.cross(forwardVector, lightVector);

            // The rotation takes +Z onto the light direction d: axis Z × d, angle acos of d's z.
            // For d = (1, 0, 0) the axis is +Y and the angle 90 degrees, so +Z turns to +X.
            float angle = (float)Math.Acos(lightVector.z);

            mat4 rotationMatrix = glm.rotate(angle, crossVector);
            // glm.translate on the rotation moves along the rotated Z, putting the node at ZRange
            // times d. A COLLADA directional light shines along its local -Z, so this one shines
            // back from d toward the origin.
            mat4 transformationMatrix = glm.translate(rotationMatrix, new vec3(0.0f, 0.0f, (float)(ZRange)));

            var transform = Doc.CreateElement("matrix");
            transform.InnerText = mat4ToString(transformationMatrix);
            transform.Attributes.Append(AttributeWithName("sid", "transform"));
            lightSceneElement.AppendChild(transform);

            var instanceLight = Doc.CreateElement("instance_light");
            instanceLight.Attributes.Append(AttributeWithName("url", "#CMDirectionalLightOne"));
            lightSceneElement.AppendChild(instanceLight);

            var backLightElement = Doc.CreateElement("node");
            backLightElement.Attributes.Append(AttributeWithName("name", "DirectionalBacklight"));
            visualScene.AppendChild(backLightElement);

            // Adding π about the same axis turns the backlight to the opposite side, at -ZRange
            // times d, shining the other way.
            mat4 backRotationMatrix = glm.rotate((float)Math.PI + angle, crossVector);
            mat4 backTransformationMatrix = glm.translate(backRotationMatrix, new vec3(0.0f, 0.0f, (float)(ZRange)));

            var backTransform = Doc.CreateElement("matrix");
            backTransform.InnerText = mat4ToString(backTransformationMatrix);
            backTransform.Attributes.Append(AttributeWithName("sid", "transform"));
            backLightElement.AppendChild(backTransform);

            var backInstanceLight = Doc.CreateElement("instance_light");
            backInstanceLight.Attributes.Append(AttributeWithName("url", "#CMDirectionalBacklight"));
            backLightElement.AppendChild(backInstanceLight);

            // Lights two and three repeat these steps with their own directions; no backlight is
            // added for them.
            if (plotSpecs.UseSpotlight2)
            {
                var lightSceneElement2 = Doc.CreateElement("node");
                lightSceneElement2.Attributes.Append(AttributeWithName("name", "DirectionalLightTwo"));
                visualScene.AppendChild(lightSceneElement2);

                lightDirection = plotSpecs.LightDirection2;
                lightVector = new vec3((float)lightDirection.X, (float)lightDirection.Y, (float)lightDirection.Z);
                lightVector = glm.normalize(lightVector);
                crossVector = glm.cross(forwardVector, lightVector);

                angle = (float)Math.Acos(lightVector.z);

                rotationMatrix = glm.rotate(angle, crossVector);
                transformationMatrix = glm.translate(rotationMatrix, new vec3(0.0f, 0.0f, (float)(ZRange)));

                transform = Doc.CreateElement("matrix");
                transform.InnerText = mat4ToString(transformationMatrix);
                transform.Attributes.Append(AttributeWithName("sid", "transform"));
                lightSceneElement2.AppendChild(transform);

                var instanceLight2 = Doc.CreateElement("instance_light");
                instanceLight2.Attributes.Append(AttributeWithName("url", "#CMDirectionalLightTwo"));
                lightSceneElement2.AppendChild(instanceLight2);
            }
            if (plotSpecs.UseSpotlight3)
            {
                var lightSceneElement3 = Doc.CreateElement("node");
                lightSceneElement3.Attributes.Append(AttributeWithName("name", "DirectionalLightThree"));
                visualScene.AppendChild(lightSceneElement3);

                lightDirection = plotSpecs.LightDirection3;
                lightVector = new vec3((float)lightDirection.X, (float)lightDirection.Y, (float)lightDirection.Z);
                lightVector = glm.normalize(lightVector);
                crossVector = glm.cross(forwardVector, lightVector);

                angle = (float)Math.Acos(lightVector.z);

                rotationMatrix = glm.rotate(angle, crossVector);
                transformationMatrix = glm.translate(rotationMatrix, new vec3(0.0f, 0.0f, (float)(ZRange)));

                transform = Doc.CreateElement("matrix");
                transform.InnerText = mat4ToString(transformationMatrix);
                transform.Attributes.Append(AttributeWithName("sid", "transform"));
                lightSceneElement3.AppendChild(transform);

                var instanceLight3 = Doc.CreateElement("instance_light");
                instanceLight3.Attributes.Append(AttributeWithName("url", "#CMDirectionalLightThree"));
                lightSceneElement3.AppendChild(instanceLight3);
            }
        }

        #endregion

        #region Unit cell

        /// <summary>
        /// Shared mesh "UnitCellSectionGeometry" for one cell edge. Each edge is one instance in
        /// ExportUnitCellSegment, and each piece of an ellipsoid axis one in AddAxesForEllipsoid.
        /// The mesh reads nothing of the crystal, which may be null, and only the first call
        /// writes it.
        /// </summary>
        void WriteUnitCellGeometryForCrystal(CMCrystal crystal)
        {
            if (GeometriesLibrary.SelectSingleNode("geometry[@id='UnitCellSectionGeometry']") != null) return;
            CM3DMeshForExport segment = GenerateMeshForUnitCellSegment();

            string stringVertices = "";
            int vertexCount = segment.Vertices.Count / 3;
            foreach (float vertex in segment.Vertices)
            {
                stringVertices += String.Format("{0} ", vertex);
            }

            string normalsString = "";
            int normalsCount = segment.Normals.Count/3;
            foreach (float normal in segment.Normals)
            {
                normalsString += String.Format("{0} ", normal);
            }

            string trianglesString = "";
            // Indices are written as they come; the triangles read them in pairs, position at
            // offset 0 and normal at offset 1.
            foreach (int element in segment.Indices)
            {
                trianglesString += String.Format("{0} ", element);
            }

            // Add the mesh
            XmlElement geometry = Doc.CreateElement("geometry");
            geometry.Attributes.Append(AttributeWithName("id", "UnitCellSectionGeometry"));
            GeometriesLibrary.AppendChild(geometry);
            XmlElement mesh = Doc.CreateElement("mesh");
            geometry.AppendChild(mesh);
            XmlElement source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", "UnitCellSectionVertexSource"));
            mesh.AppendChild(source);

            XmlElement floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", "UnitCellSection_vertex_array"));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", segment.Vertices.Count)));
            floatArray.InnerText = stringVertices;
            source.AppendChild(floatArray);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            XmlElement accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", "#UnitCellSection_vertex_array"));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            XmlElement paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            XmlElement normalSource = Doc.CreateElement("source");
            normalSource.Attributes.Append(AttributeWithName("id", "UnitCellSectionNormalSource"));
            mesh.AppendChild(normalSource);
            XmlElement normal_array1 = Doc.CreateElement("float_array");
            normal_array1.Attributes.Append(AttributeWithName("id", "UnitCellSection_normal_array"));
            normal_array1.Attributes.Append(AttributeWithName("count", String.Format("{0}", segment.Normals.Count)));
            normal_array1.InnerText = normalsString;
            normalSource.AppendChild(normal_array1);

            XmlElement techniqueCommon2 = Doc.CreateElement("technique_common");
            normalSource.AppendChild(techniqueCommon2);
            accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", "#UnitCellSection_normal_array"));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon2.AppendChild(accessor);

            paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            XmlElement vertices = Doc.CreateElement("vertices");
            vertices.Attributes.Append(AttributeWithName("id", "UnitCellSection_vertices"));
            mesh.AppendChild(vertices);
            XmlElement input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            input.Attributes.Append(AttributeWithName("source", "#UnitCellSectionVertexSource"));
            vertices.AppendChild(input);

            XmlElement triangles = Doc.CreateElement("triangles");
            triangles.Attributes.Append(AttributeWithName("count", "12"));
            triangles.Attributes.Append(AttributeWithName("material", "UnitCellMaterial"));
            mesh.AppendChild(triangles);
            
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("offset", "0"));
            input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            input.Attributes.Append(AttributeWithName("source", "#UnitCellSection_vertices"));
            triangles.AppendChild(input);

            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("offset", "1"));
            input.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
            input.Attributes.Append(AttributeWithName("source", "#UnitCellSectionNormalSource"));
            triangles.AppendChild(input);

            XmlElement p = Doc.CreateElement("p");
            p.InnerText = trianglesString;
            triangles.AppendChild(p);
        }

        /// <summary>
        /// Appends one node for one cell edge, instancing the shared segment mesh with
        /// transformMatrix and binding the edge material numbered by this crystal's place in the
        /// list.
        /// </summary>
        protected override void ExportUnitCellSegment(mat4 transformMatrix, CMCrystal crystal)
        {
            string identifier = String.Format("UnitCellSegment_{0}", unitCellSegmentID);
            XmlElement node = Doc.CreateElement("node");
            node.Attributes.Append(AttributeWithName("id", identifier));
            node.Attributes.Append(AttributeWithName("name", identifier));
            MainScene.AppendChild(node);
            XmlElement transformation = Doc.CreateElement("matrix");
            transformation.Attributes.Append(AttributeWithName("sid", "transform"));
            string transform = "";

            transform = mat4ToString(transformMatrix);
            transformation.InnerText = transform;
            node.AppendChild(transformation);

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", "#UnitCellSectionGeometry"));
            node.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", "UnitCellMaterial"));
            // IndexOf returns the first position, so a structure given twice binds the material of
            // its first place.
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#UnitCellEdgeMaterial_{0}", StructuresToExport.IndexOf(crystal))));
            techniqueCommon.AppendChild(instanceMaterial);
            ++unitCellSegmentID;
        }

        /// <summary>
        /// Writes 'UnitCellFaceGeometry_i' for a crystal whose frame fills faces. The triangles
        /// read only VERTEX, so the normal source is written but no triangle refers to it.
        /// </summary>
        void WriteUnitCellFaceGeometryForCrystal(CMCrystal crystal)
        {
            if (!crystal.CellFrame.FillFaces) return;
            string name = String.Format("UnitCellFaceGeometry_{0}", StructuresToExport.IndexOf(crystal));

            CM3DMeshForExport cm3DMeshForExport = GenerateUnitCellFaceMesh(crystal);

            string indicesString = "";
            foreach (int element in cm3DMeshForExport.Indices)
            {
                indicesString += String.Format("{0} ", element);
            }

            int normalsCount = cm3DMeshForExport.Normals.Count / 3;
            string normalsString = "";
            foreach (float normal in cm3DMeshForExport.Normals)
            {
                normalsString += String.Format("{0} ", normal);
            }

            int verticesCount = cm3DMeshForExport.Vertices.Count / 3;
            string verticesString = "";
            foreach (float vertex in cm3DMeshForExport.Vertices)
            {
                verticesString += String.Format("{0} ", vertex);
            }


            XmlElement geometry = Doc.CreateElement("geometry");
            geometry.Attributes.Append(AttributeWithName("id", name));
            GeometriesLibrary.AppendChild(geometry);
            XmlElement mesh = Doc.CreateElement("mesh");
            geometry.AppendChild(mesh);

            XmlElement source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertexSource", name)));
            mesh.AppendChild(source);

            XmlElement floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertexArray", name)));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", verticesCount*3)));
            floatArray.InnerText = verticesString;
            source.AppendChild(floatArray);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            XmlElement accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertexArray", name)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", verticesCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            XmlElement paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            XmlElement normalSource = Doc.CreateElement("source");
            normalSource.Attributes.Append(AttributeWithName("id", String.Format("{0}_normalSource", name)));
            mesh.AppendChild(normalSource);
            XmlElement normal_array1 = Doc.CreateElement("float_array");
            normal_array1.Attributes.Append(AttributeWithName("id", String.Format("{0}_normalArray", name)));
            normal_array1.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount*3)));
            normal_array1.InnerText = normalsString;
            normalSource.AppendChild(normal_array1);

            XmlElement techniqueCommon2 = Doc.CreateElement("technique_common");
            normalSource.AppendChild(techniqueCommon2);
            accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", String.Format("#{0}_normalArray", name)));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon2.AppendChild(accessor);

            paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            XmlElement vertices = Doc.CreateElement("vertices");
            vertices.Attributes.Append(AttributeWithName("id", String.Format("{0}_vertices", name)));
            mesh.AppendChild(vertices);
            XmlElement input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            input.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertexSource", name)));
            vertices.AppendChild(input);

            XmlElement triangles2 = Doc.CreateElement("triangles");
            triangles2.Attributes.Append(AttributeWithName("count", "12"));
            triangles2.Attributes.Append(AttributeWithName("material", "UnitCellFaceMaterial"));

            XmlElement triangles2input = Doc.CreateElement("input");
            triangles2input.Attributes.Append(AttributeWithName("offset", "0"));
            triangles2input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            triangles2input.Attributes.Append(AttributeWithName("source", String.Format("#{0}_vertices", name)));
            triangles2.AppendChild(triangles2input);

            XmlElement pe = Doc.CreateElement("p");
            pe.InnerText = indicesString;
            triangles2.AppendChild(pe);
            mesh.AppendChild(triangles2);
        }

        /// <summary>
        /// Appends a node instancing this crystal's face geometry with its face material; the node
        /// has no transform, so the face mesh sits at its own coordinates.
        /// </summary>
        protected override void ExportUnitCellFaces(CMCrystal crystal)
        {
            int cell = StructuresToExport.IndexOf(crystal);
            var unitCellNode = Doc.CreateElement("node");
            unitCellNode.Attributes.Append(AttributeWithName("id", "UnitCellFaces"));
            unitCellNode.Attributes.Append(AttributeWithName("name", "UnitCellFaces"));
            MainScene.AppendChild(unitCellNode);
            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(AttributeWithName("url", String.Format("#UnitCellFaceGeometry_{0}", cell)));
            unitCellNode.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", "UnitCellFaceMaterial"));
            instanceMaterial.Attributes.Append(AttributeWithName("target", String.Format("#UnitCellFaceMaterial_{0}", cell)));
            techniqueCommon.AppendChild(instanceMaterial);

        }

        /// <summary>
        /// Writes the unlit edge effect and material from the frame's line colour and, when faces
        /// are filled, an unlit face effect and material from the face colour, both numbered by the
        /// crystal's place in the list.
        /// </summary>
        void WriteUnitCellMaterialForCrystal(CMCrystal crystal)
        {
            int cell = StructuresToExport.IndexOf(crystal);
            XmlElement effect = Doc.CreateElement("effect");
            effect.Attributes.Append(AttributeWithName("id", String.Format("UnitCellEdgeEffect_{0}", cell)));
            EffectsLibrary.AppendChild(effect);
            XmlElement profileCommon = Doc.CreateElement("profile_COMMON");
            effect.AppendChild(profileCommon);
            XmlElement technique = Doc.CreateElement("technique");
            technique.Attributes.Append(AttributeWithName("sid", "COMMON"));
            profileCommon.AppendChild(technique);
            XmlElement constant = Doc.CreateElement("constant");
            technique.AppendChild(constant);
            XmlElement emission = Doc.CreateElement("emission");
            constant.AppendChild(emission);
            CMColor lineColor = crystal.CellFrame.LineColor;
            XmlElement emissionColor = Doc.CreateElement("color");
            emissionColor.InnerText = String.Format("{0} {1} {2} 1.00", lineColor.Red, lineColor.Green, lineColor.Blue);
            emission.AppendChild(emissionColor);
            XmlElement material = Doc.CreateElement("material");
            material.Attributes.Append(AttributeWithName("id", String.Format("UnitCellEdgeMaterial_{0}", cell)));
            MaterialsLibrary.AppendChild(material);
            XmlElement instanceEffect = Doc.CreateElement("instance_effect");
            instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#UnitCellEdgeEffect_{0}", cell)));
            material.AppendChild(instanceEffect);
            
            if (crystal.CellFrame.FillFaces)
            {
                XmlElement effect2 = Doc.CreateElement("effect");
                effect2.Attributes.Append(AttributeWithName("id", String.Format("UnitCellFaceEffect_{0}", cell)));
                EffectsLibrary.AppendChild(effect2);
                XmlElement profileCommon2 = Doc.CreateElement("profile_COMMON");
                effect2.AppendChild(profileCommon2);
                XmlElement technique2 = Doc.CreateElement("technique");
                technique2.Attributes.Append(AttributeWithName("sid", "COMMON"));
                profileCommon2.AppendChild(technique2);
                XmlElement constant2 = Doc.CreateElement("constant");
                technique2.AppendChild(constant2);
                XmlElement emission2 = Doc.CreateElement("emission");
                constant2.AppendChild(emission2);
                CMColor fillColor = crystal.CellFrame.FaceColor;
                XmlElement emissionColor2 = Doc.CreateElement("color");
                emissionColor2.InnerText = String.Format("{0} {1} {2} 1.00", fillColor.Red, fillColor.Green, fillColor.Blue);
                emission2.AppendChild(emissionColor2);
                var opacityValue = (float)crystal.CellFrame.FaceOpacity;
                // Transparency is written only below full opacity: 0.4 writes 0.4, while 1.0
                // writes no transparency element.
                if (opacityValue < 1.0)
                {
                    XmlElement opacity = Doc.CreateElement("transparency");
                    constant2.AppendChild(opacity);
                    XmlElement opacityFloat = Doc.CreateElement("float");
                    opacityFloat.InnerText = String.Format("{0}", opacityValue);
                    opacity.AppendChild(opacityFloat);

                }

                XmlElement material2 = Doc.CreateElement("material");
                material2.Attributes.Append(AttributeWithName("id", String.Format("UnitCellFaceMaterial_{0}", cell)));
                MaterialsLibrary.AppendChild(material2);
                XmlElement instanceEffect2 = Doc.CreateElement("instance_effect");
                instanceEffect2.Attributes.Append(AttributeWithName("url", String.Format("#UnitCellFaceEffect_{0}", cell)));
                material2.AppendChild(instanceEffect2);
            }
        }

        #endregion

        #region Vector

        /// <summary>
        /// Writes 'VectorConeGeometry' from a 32-segment cone mesh, with triangles whose corners
        /// carry position and normal indices and whose material symbol is
        /// 'VectorConeGeometry_Material'.
        /// </summary>
        void WriteVectorConeGemetry()
        {
            var numSegments = 32;
            CM3DMeshForExport conesToWrite = GenerateVectorConeMesh(numSegments);

            XmlElement geometry = Doc.CreateElement("geometry");
            geometry.Attributes.Append(AttributeWithName("id", "VectorConeGeometry"));
            GeometriesLibrary.AppendChild(geometry);
            XmlElement mesh = Doc.CreateElement("mesh");
            geometry.AppendChild(mesh);
            XmlElement source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", "VectorConeGeometry_vertexSource"));
            mesh.AppendChild(source);

            int vertexCount = conesToWrite.Vertices.Count / 3;

            XmlElement floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", "VectorConeGeometry_vertexArray"));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount * 3)));
            string verticesString = "";
            foreach (float vertex in conesToWrite.Vertices)
            {
                verticesString += String.Format("{0} ", vertex);
            }

            floatArray.InnerText = verticesString;
            source.AppendChild(floatArray);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            XmlElement accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", "#VectorConeGeometry_vertexArray"));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", vertexCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            XmlElement paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            XmlElement paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            int normalsCount = conesToWrite.Normals.Count / 3;
            source = Doc.CreateElement("source");
            source.Attributes.Append(AttributeWithName("id", "VectorConeGeometry_normalSource"));
            mesh.AppendChild(source);

            floatArray = Doc.CreateElement("float_array");
            floatArray.Attributes.Append(AttributeWithName("id", "VectorConeGeometry_normalArray"));
            floatArray.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount * 3)));
            string normalsString = "";
            foreach (float normal in conesToWrite.Normals)
            {
                normalsString += String.Format("{0} ", normal);
            }
            floatArray.InnerText = normalsString;
            source.AppendChild(floatArray);
            techniqueCommon = Doc.CreateElement("technique_common");
            source.AppendChild(techniqueCommon);
            accessor = Doc.CreateElement("accessor");
            accessor.Attributes.Append(AttributeWithName("source", "#VectorConeGeometry_normalArray"));
            accessor.Attributes.Append(AttributeWithName("count", String.Format("{0}", normalsCount)));
            accessor.Attributes.Append(AttributeWithName("stride", "3"));
            techniqueCommon.AppendChild(accessor);
            paramX = Doc.CreateElement("param");
            paramX.Attributes.Append(AttributeWithName("name", "X"));
            paramX.Attributes.Append(AttributeWithName("type", "float"));
            paramY = Doc.CreateElement("param");
            paramY.Attributes.Append(AttributeWithName("name", "Y"));
            paramY.Attributes.Append(AttributeWithName("type", "float"));
            paramZ = Doc.CreateElement("param");
            paramZ.Attributes.Append(AttributeWithName("name", "Z"));
            paramZ.Attributes.Append(AttributeWithName("type", "float"));
            accessor.AppendChild(paramX);
            accessor.AppendChild(paramY);
            accessor.AppendChild(paramZ);

            XmlElement vertices = Doc.CreateElement("vertices");
            vertices.Attributes.Append(
                AttributeWithName("id", "VectorConeGeometry_vertices"));
            mesh.AppendChild(vertices);
            XmlElement input = Doc.CreateElement("input");
            input.Attributes.Append(
                AttributeWithName("source", "#VectorConeGeometry_vertexSource"));
            input.Attributes.Append(AttributeWithName("semantic", "POSITION"));
            vertices.AppendChild(input);

            XmlElement triangles = Doc.CreateElement("triangles");
            triangles.Attributes.Append(AttributeWithName("material", "VectorConeGeometry_Material"));
            mesh.AppendChild(triangles);
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "VERTEX"));
            input.Attributes.Append(
                AttributeWithName("source", "#VectorConeGeometry_vertices"));
            input.Attributes.Append(AttributeWithName("offset", "0"));
            triangles.AppendChild(input);
            input = Doc.CreateElement("input");
            input.Attributes.Append(AttributeWithName("semantic", "NORMAL"));
            input.Attributes.Append(
                AttributeWithName("source", "#VectorConeGeometry_normalSource"));
            input.Attributes.Append(AttributeWithName("offset", "1"));
            triangles.AppendChild(input);
            XmlElement p = Doc.CreateElement("p");
            string indicesString = "";
            // Six indices per triangle, so the count is a sixth of the index list.
            int elementsCount = conesToWrite.Indices.Count/6;
            foreach (int index in conesToWrite.Indices)
            {
                indicesString += String.Format("{0} ", index);
            }
            triangles.Attributes.Append(AttributeWithName("count", String.Format("{0}", elementsCount)));
            p.InnerText = indicesString;
            triangles.AppendChild(p);
        }

        /// <summary>
        /// Each vector node holds a cone child and a shaft child. The shaft uses "#BondGeometry",
        /// which WriteVectors writes when WriteBonds has not.
        /// </summary>
        protected override void ExportVector(CMAtomVector vector, CMStructure structure, mat4 coneMatrix, mat4 shaftMatrix)
        {
            XmlElement vectorNode = Doc.CreateElement("node");
            // The id advances before the checks below, so a vector that fails them still uses up a
            // number and leaves its empty node in the scene.
            vectorNode.Attributes.Append(AttributeWithName("id", String.Format("CMVector_{0}", vectorID++)));
            MainScene.AppendChild(vectorNode);

            XmlElement transformNode = Doc.CreateElement("node");
            vectorNode.AppendChild(transformNode);

            if (vector.HostAtom == null)
            {
                Console.WriteLine("No atom for vector");
                return;
            }
            // Same key form as WriteVectors; the cone and the shaft both bind the one material
            // found for this colour.
            string materialAndEffectKey = String.Format("{0:F3}{1:F3}{2:F3}", vector.Color.Red, vector.Color.Green, vector.Color.Blue);
            var shaftMaterial = VectorMaterials.ContainsKey(materialAndEffectKey) ? VectorMaterials[materialAndEffectKey] : null;
            if(shaftMaterial == null)
            {
                Console.WriteLine("Couldn't find a material for the vector");
                return;
            }
            XmlElement transformMatrix = Doc.CreateElement("matrix");
            transformMatrix.Attributes.Append(AttributeWithName("sid", "transform"));
            // The cone and the shaft each get their own matrix from the caller; this method only
            // writes them out.
            string transform = mat4ToString(coneMatrix);
            transformMatrix.InnerText = transform;
            transformNode.AppendChild(transformMatrix);

            XmlElement instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(
                AttributeWithName("url", "#VectorConeGeometry"));
            transformNode.AppendChild(instanceGeometry);

            XmlElement bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            XmlElement techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            XmlElement instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", "VectorConeGeometry_Material"));
            instanceMaterial.Attributes.Append(
                AttributeWithName("target", String.Format("#{0}", shaftMaterial)));
            techniqueCommon.AppendChild(instanceMaterial);


            var shaftNode = Doc.CreateElement("node");
            vectorNode.AppendChild(shaftNode);
            transformMatrix = Doc.CreateElement("matrix");
            transformMatrix.Attributes.Append(AttributeWithName("sid", "transform"));
            transform = mat4ToString(shaftMatrix);
            transformMatrix.InnerText = transform;
            shaftNode.AppendChild(transformMatrix);

            instanceGeometry = Doc.CreateElement("instance_geometry");
            instanceGeometry.Attributes.Append(
                AttributeWithName("url", "#BondGeometry"));
            shaftNode.AppendChild(instanceGeometry);

            bindMaterial = Doc.CreateElement("bind_material");
            instanceGeometry.AppendChild(bindMaterial);
            techniqueCommon = Doc.CreateElement("technique_common");
            bindMaterial.AppendChild(techniqueCommon);

            instanceMaterial = Doc.CreateElement("instance_material");
            instanceMaterial.Attributes.Append(AttributeWithName("symbol", "BondGeometry_Material"));
            instanceMaterial.Attributes.Append(
                AttributeWithName("target", String.Format("#{0}", shaftMaterial)));
            techniqueCommon.AppendChild(instanceMaterial);

        }

        /// <summary>
        /// Writes one lit material per distinct vector colour, using the bond reflectivity, and
        /// then the cone mesh and the bond mesh for the shafts.
        /// </summary>
        void WriteVectors(CMStructure structure)
        {
            if (structure.AtomVectors == null || structure.AtomVectors.Count == 0) return;

            // Works on a copy, numbering new entries from the copy's size, and swaps it in at the
            // end, so VectorMaterials grows across structures.
            var vectorMaterials = new Dictionary<string, string>(VectorMaterials);
            CMReflectivity reffectivity = structure.BondReflectivity;
            int materialAndEffectCount = vectorMaterials.Count;

            // For each vector: need a material and an effect. If the material already exists, use
            // that instead of writing a new one
            foreach (CMAtomVector vector in structure.AtomVectors)
            {
                string signature = String.Format("{0:F3}{1:F3}{2:F3}", vector.Color.Red, vector.Color.Green, vector.Color.Blue);
                string vectorMaterial = vectorMaterials.ContainsKey(signature) ? vectorMaterials[signature] : null;
                if (vectorMaterial == null)
                {
                    vectorMaterial = String.Format("VectorMaterial_{0}", materialAndEffectCount);
                    string effectName = String.Format("VectorEffect_{0}", materialAndEffectCount++);
                    // Alpha is set to 1.0, though the phong writer always writes 1.00 whatever the
                    // alpha.
                    CMColor colorz = new CMColor(vector.Color.Red, vector.Color.Green, vector.Color.Blue, 1.0);
                    WritePhongEffectForReflectivity(reffectivity, colorz, effectName);
                    XmlElement material = Doc.CreateElement("material");
                    material.Attributes.Append(AttributeWithName("id", vectorMaterial));
                    MaterialsLibrary.AppendChild(material);

                    XmlElement instanceEffect = Doc.CreateElement("instance_effect");
                    instanceEffect.Attributes.Append(AttributeWithName("url", String.Format("#{0}", effectName)));
                    material.AppendChild(instanceEffect);
                    vectorMaterials[signature] = vectorMaterial;
                }
            }
            // The map holds the vector materials of every structure written so far.
            VectorMaterials = vectorMaterials;

            WriteVectorConeGemetry();
            WriteBondGeometry();
        }



        #endregion

        #region Utility

        /// <summary>
        /// Attributes are created from Doc and still have to be appended by the caller.
        /// </summary>
        XmlAttribute AttributeWithName(string name, string value)
        {
            XmlAttribute attribute = Doc.CreateAttribute(name);
            attribute.Value = value;
            return attribute;
        }

        /// <summary>
        /// Prints the sixteen entries with the first index varying fastest: [0,0], [1,0], [2,0],
        /// [3,0], then [.,1] and so on. With GlmNet's [column, row] indexing each group of four is
        /// one row, the order a COLLADA matrix is read in, so a translation lands in the fourth,
        /// eighth and twelfth numbers.
        /// </summary>
        string mat4ToString(mat4 mat)
        {
            return String.Format(
                "{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11} {12} {13} {14} {15}",
                mat[0, 0],
                mat[1, 0],
                mat[2, 0],
                mat[3, 0],
                mat[0, 1],
                mat[1, 1],
                mat[2, 1],
                mat[3, 1],
                mat[0, 2],
                mat[1, 2],
                mat[2, 2],
                mat[3, 2],
                mat[0, 3],
                mat[1, 3],
                mat[2, 3],
                mat[3, 3]);
        }
        #endregion
    }
}
