/*
 * Keeps per-structure GPU buffers for atoms, ellipsoids, labels, vectors and elbow joints in step
 * with the cards queued in the ...ToDraw dictionaries. ProcessLists runs one pass per kind. Each
 * pass compares a structure's queued cards with the Current... record saved at its last rebuild,
 * and clears and drops the buffers of structures that differ. It then rebuilds the structures left
 * without a record or buffers and replaces the All... list of that kind. The Clear...ForStructure
 * methods remove one structure from all three maps of a kind, so the next pass treats it as new if
 * cards are queued again. ProcessSingleColorAtoms packs atoms into CMGraphicsAtom structs, copies
 * them to unmanaged memory and uploads them with gl.BufferData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using CMUtils;
using System.Windows.Media.TextFormatting;
using System.Windows.Documents;
using System.Windows;
using System.Collections.Concurrent;
using GlmNet;
using CMModel = AlreDor.Model;

namespace AlreDor.CMGraphics
{
    public partial class CMGraphicsAtomsManager
    {
        /// <summary>
        /// Passed as the target to every gl.BindBuffer and gl.BufferData call in
        /// ProcessSingleColorAtoms.
        /// </summary>
        private const uint ArrayBufferTarget = 34962;
        /// <summary>
        /// Passed as the usage argument of both gl.BufferData calls in ProcessSingleColorAtoms.
        /// </summary>
        private const uint BufferUsage = 35050;

        /// <summary>
        /// Drops one structure from both atom and ellipsoid tracking: its queued cards, its
        /// recorded copy, its recorded translucency and its buffers. Because no record remains, a
        /// later pass rebuilds from scratch if cards are queued again. Dictionary.Remove returns
        /// false for an absent key, so calling this for a structure that was never tracked changes
        /// nothing.
        /// </summary>
        public void ClearAtomsForStructure(CMModel.CMStructure structure)
        {
            AtomsToDraw.Remove(structure);
            CurrentAtoms.Remove(structure);
            TranslucencyForStructures.Remove(structure);

            CMGraphicsAtomBuffers singleColorAtomBuffers;
            // TryGetValue leaves the variable null for a missing key, so the null check covers
            // structures that never got single-colour buffers.
            SingleColorAtomBuffersByStructure.TryGetValue(structure, out singleColorAtomBuffers);
            if (singleColorAtomBuffers != null)
            {
                singleColorAtomBuffers.Clear();
                // Taking the buffers out of the All list removes them from what is drawn at once,
                // without waiting for the next ProcessAtomLists to rebuild that list.
                AllSingleColorAtomBuffers.Remove(singleColorAtomBuffers);
            }
            SingleColorAtomBuffersByStructure.Remove(structure);

            CMGraphicsMultiColoredAtomBuffers multiColoredAtomBuffers;
            MultiColorAtomBuffersByStructure.TryGetValue(structure, out multiColoredAtomBuffers);
            if (multiColoredAtomBuffers != null)
            {
                multiColoredAtomBuffers.Clear();
                AllMultiColorAtomBuffers.Remove(multiColoredAtomBuffers);
            }
            MultiColorAtomBuffersByStructure.Remove(structure);

            // Ellipsoid cards, records and buffers are keyed by the same structure and are cleared
            // together with the atom state.
            EllipsoidsToDraw.Remove(structure);
            CurrentEllipsoids.Remove(structure);

            CMGraphicsAtomBuffers ellipsoidBuffers;
            EllipsoidBuffersByStructure.TryGetValue(structure, out ellipsoidBuffers);
            if (ellipsoidBuffers != null)
            {
                ellipsoidBuffers.Clear();
                AllEllipsoidBuffers.Remove(ellipsoidBuffers);
            }
            EllipsoidBuffersByStructure.Remove(structure);
        }

        /// <summary>
        /// FontCardsByStructure is left untouched, so the next ProcessLabelLists still compares
        /// against the stored font card and skips regenerating glyphs when that card matches.
        /// </summary>
        public void ClearLabelsForStructure(CMModel.CMStructure structure)
        {
            LabelsToDraw.Remove(structure);
            CurrentLabels.Remove(structure);

            CMGraphicsAtomLabelBuffers labelBuffers;
            LabelBuffersByStructure.TryGetValue(structure, out labelBuffers);
            if (labelBuffers != null)
            {
                labelBuffers.Clear();
                AllLabelBuffers.Remove(labelBuffers);
            }
            LabelBuffersByStructure.Remove(structure);
        }

        /// <summary>
        /// Follows the same remove, clear and unlink order as the other clear methods, so the
        /// vector pass finds no record and rebuilds when cards return.
        /// </summary>
        public void ClearVectorsForStructure(CMModel.CMStructure structure)
        {
            VectorsToDraw.Remove(structure);
            CurrentVectors.Remove(structure);

            CMGraphicsAtomVectorBuffers vectorBuffers;
            VectorBuffersByStructure.TryGetValue(structure, out vectorBuffers);
            if (vectorBuffers != null)
            {
                vectorBuffers.Clear();
                AllVectorBuffers.Remove(vectorBuffers);
            }
            VectorBuffersByStructure.Remove(structure);
        }

        /// <summary>
        /// After this, ProcessElbowLists sees no record for the structure and rebuilds its elbow
        /// buffers if it is still in ElbowsToDraw.
        /// </summary>
        public void ClearElbowsForStructure(CMModel.CMStructure structure)
        {
            ElbowsToDraw.Remove(structure);
            CurrentElbows.Remove(structure);

            CMGraphicsElbowBuffers elbowBuffers;
            ElbowBuffersByStructure.TryGetValue(structure, out elbowBuffers);
            if (elbowBuffers != null)
            {
                elbowBuffers.Clear();
                AllElbowBuffers.Remove(elbowBuffers);
            }
            ElbowBuffersByStructure.Remove(structure);
        }

        /// <summary>
        /// Only the label pass needs the engine, for the DPI scale factor used when glyphs are
        /// generated. Each pass reads and writes its own set of To draw, Current and buffer maps.
        /// </summary>
        public void ProcessLists(CMGraphicsEngine graphicsEngine)
        {
            ProcessAtomLists();
            ProcessEllipsoidLists();
            ProcessLabelLists(graphicsEngine);
            ProcessVectorLists();
            ProcessElbowLists();
        }

        /// <summary>
        /// Only axis-coloured and hybridisation-coloured spheres would need per-vertex
        /// multi-colour buffers.
        /// </summary>
        public static bool SphereStyleIsMultiColored(CMModel.CMSphereStyle style)
        {
            // CMSphereStyle holds neither of those styles, so no style is multi-coloured.
            return false;
        }

        /// <summary>
        /// Rebuilds the atom buffers of each visible structure whose cards, or sphere
        /// translucency, changed since the last pass; the others keep theirs. Atoms of a
        /// multi-coloured style go to the multi-colour buffers, the rest to the single-colour
        /// ones, and the All lists end up holding the buffers of visible structures only.
        /// </summary>
        private void ProcessAtomLists()
        {
            // Fresh lists are built on each pass, so a structure that is invisible or no longer in
            // AtomsToDraw drops out of the All lists. Its buffers stay in the per-structure maps
            // and are reused if it turns visible again unchanged.
            List<CMGraphicsAtomBuffers> singleColorBuffers = new List<CMGraphicsAtomBuffers>();
            List<CMGraphicsMultiColoredAtomBuffers> multiColorBuffers = new List<CMGraphicsMultiColoredAtomBuffers>();

            foreach (CMModel.CMStructure structure in AtomsToDraw.Keys)
            {
                if (structure.Visible == false) continue;
                List<CMGraphicsAtomCard> cards = AtomsToDraw[structure];

                // Counting as current takes three conditions: a recorded card list,
                // element-by-element equality under AtomCardComparer in the same order, and a
                // recorded translucency exactly equal to the structure's present one. The && chain
                // stops at the first failure. The same cards in a new order therefore fail
                // SequenceEqual and force a rebuild.
                bool isCurrent = CurrentAtoms.TryGetValue(structure, out List<CMGraphicsAtomCard> currentCards) &&
                    currentCards.SequenceEqual(cards, AtomCardComparer) &&
                    TranslucencyForStructures.TryGetValue(structure, out double translucency) && translucency == structure.SphereTranslucency;

                if (!isCurrent)
                {
                    // SphereStyleIsMultiColored returns false for every style, so in this code all
                    // atoms land in singleColorAtoms and multiColorAtoms is always empty.
                    List<CMModel.CMAtom> singleColorAtoms = cards.Where(c => !SphereStyleIsMultiColored(c.SphereStyle)).Select(c => c.Atom).ToList();
                    List<CMModel.CMAtom> multiColorAtoms = cards.Where(c => SphereStyleIsMultiColored(c.SphereStyle)).Select(c => c.Atom).ToList();

                    // Old buffers are cleared and unlinked before anything new is built. A
                    // structure whose card list became empty therefore ends with no buffers and
                    // drops out of the All lists below.
                    SingleColorAtomBuffersByStructure.TryGetValue(structure, out CMGraphicsAtomBuffers oldSingle);
                    oldSingle?.Clear();
                    SingleColorAtomBuffersByStructure.Remove(structure);
                    MultiColorAtomBuffersByStructure.TryGetValue(structure, out CMGraphicsMultiColoredAtomBuffers oldMulti);
                    oldMulti?.Clear();
                    MultiColorAtomBuffersByStructure.Remove(structure);

                    if (singleColorAtoms.Count > 0)
                    {
                        CMGraphicsAtomBuffers buffers = new CMGraphicsAtomBuffers() { Structure = structure, Total = singleColorAtoms.Count, Visible = 0 };
                        // The false flag leaves the ellipsoid axis and style fields of each packed
                        // atom unset.
                        ProcessSingleColorAtoms(singleColorAtoms, structure, buffers, false);
                        SingleColorAtomBuffersByStructure[structure] = buffers;
                    }
                    if (multiColorAtoms.Count > 0)
                    {
                        CMGraphicsMultiColoredAtomBuffers buffers = new CMGraphicsMultiColoredAtomBuffers() { Structure = structure, Total = multiColorAtoms.Count, Visible = 0 };
                        ProcessMultiColoredAtoms(multiColorAtoms, structure, buffers);
                        MultiColorAtomBuffersByStructure[structure] = buffers;
                    }

                    // A copy, so later edits to the cards to draw show up as a difference.
                    CurrentAtoms[structure] = new List<CMGraphicsAtomCard>(cards);
                    // Recording the translucency means a change of SphereTranslucency alone forces
                    // a rebuild. ProcessSingleColorAtoms bakes that value into the alpha of
                    // translucent atoms, so the buffers must be rebuilt when it changes.
                    TranslucencyForStructures[structure] = structure.SphereTranslucency;
                }

                // Buffers are collected here whether they were just rebuilt or reused, so every
                // visible structure with atoms appears in the new lists.
                if (SingleColorAtomBuffersByStructure.TryGetValue(structure, out CMGraphicsAtomBuffers single))
                    singleColorBuffers.Add(single);
                if (MultiColorAtomBuffersByStructure.TryGetValue(structure, out CMGraphicsMultiColoredAtomBuffers multi))
                    multiColorBuffers.Add(multi);
            }

            // The All lists are replaced with new objects rather than edited, so the previous list
            // instances are left as they were.
            AllSingleColorAtomBuffers = singleColorBuffers;
            AllMultiColorAtomBuffers = multiColorBuffers;
        }

        private void ProcessEllipsoidLists()
        {
            List<CMGraphicsEllipsoidCard> ellipsoids;
            // Stays true unless some visible structure is new, changed or null-recorded. It also
            // stays true when CurrentEllipsoids is null, because the whole comparison block is
            // then skipped and the method returns before building anything.
            bool buffersAreCurrent = true;
            List<CMGraphicsAtomBuffers> tempBufferList = new List<CMGraphicsAtomBuffers>();

            if (CurrentEllipsoids != null)
            {
                // With nothing to draw, all tracking is dropped. The buffer objects are not
                // cleared here.
                if (EllipsoidsToDraw.Count == 0)
                {
                    AllEllipsoidBuffers = new List<CMGraphicsAtomBuffers>();
                    CurrentEllipsoids.Clear();
                    EllipsoidBuffersByStructure.Clear();
                    return;
                }

                foreach (CMModel.CMStructure structure in EllipsoidsToDraw.Keys)
                {
                    if (structure.Visible == true)
                    {
                        // A visible structure with no record, whether never built or removed by
                        // ClearAtomsForStructure, forces the rebuild loop to run.
                        if (!CurrentEllipsoids.ContainsKey(structure)) buffersAreCurrent = false;
                        else
                        {
                            ellipsoids = EllipsoidsToDraw[structure];
                            List<CMGraphicsEllipsoidCard> currentEllipsoids = CurrentEllipsoids[structure];
                            // A null recorded list counts as out of date for the structure.
                            if (currentEllipsoids == null)
                            {
                                buffersAreCurrent = false;
                                continue;
                            }

                            // The comparison is ordered and element-wise under
                            // EllipsoidCardComperer. On a mismatch the record and buffers are both
                            // dropped, so the rebuild loop no longer skips this structure.
                            if (!currentEllipsoids.SequenceEqual(ellipsoids, EllipsoidCardComperer))
                            {
                                // Replace all buffers for the structure
                                buffersAreCurrent = false;
                                CurrentEllipsoids.Remove(structure);
                                CMGraphicsAtomBuffers buffers;
                                EllipsoidBuffersByStructure.TryGetValue(structure, out buffers);
                                if (buffers != null)
                                {
                                    buffers.Clear();
                                    EllipsoidBuffersByStructure.Remove(structure);
                                }
                            }
                        }
                    }
                }

                // Cards that are not valid will be removed from the current list
                List<CMModel.CMStructure> structuresToRemove = new List<CMModel.CMStructure>();
                // This sweep forgets the record of every visible structure whose queued list is
                // null. Its buffers stay in EllipsoidBuffersByStructure but are kept out of the
                // list gathered next, because that needs a record too.
                foreach (CMModel.CMStructure structure in EllipsoidsToDraw.Keys)
                {
                    if (structure.Visible == true)
                    {
                        ellipsoids = EllipsoidsToDraw[structure];
                        if (ellipsoids == null)
                        {
                            structuresToRemove.Add(structure);
                        }
                    }
                }
                foreach (CMModel.CMStructure structure in structuresToRemove)
                {
                    CurrentEllipsoids.Remove(structure);
                }

                // Done for all cards that have not changed
                foreach (CMModel.CMStructure structure in EllipsoidsToDraw.Keys)
                {
                    if (structure.Visible == false) continue;
                    if (CurrentEllipsoids.Keys.Contains(structure) && EllipsoidBuffersByStructure.Keys.Contains(structure))
                    {
                        CMGraphicsAtomBuffers b = EllipsoidBuffersByStructure[structure];
                        if (b != null)
                            tempBufferList.Add(b);
                    }
                }

                // Assigned before the early return, so when nothing changed, AllEllipsoidBuffers
                // already holds exactly the reused buffers of the visible structures.
                AllEllipsoidBuffers = new List<CMGraphicsAtomBuffers>(tempBufferList);
            }

            if (buffersAreCurrent == true)
            {
                // No new atom data
                return;
            }

            foreach (CMModel.CMStructure structure in EllipsoidsToDraw.Keys)
            {
                if (structure.Visible == false) continue;

                List<CMModel.CMAtom> atomsWithEllipsoids = new List<CMModel.CMAtom>();

                // Unchanged structures keep their buffers, which tempBufferList already holds.
                if (CurrentEllipsoids.ContainsKey(structure) && EllipsoidBuffersByStructure.ContainsKey(structure))
                {
                    continue;
                }

                // Reached only for visible structures lacking a record or buffers; the new buffers
                // are registered under the structure after they are filled.
                CMGraphicsAtomBuffers buffers = new CMGraphicsAtomBuffers();
                ellipsoids = EllipsoidsToDraw[structure];
                foreach (CMGraphicsEllipsoidCard ellipsoidCard in ellipsoids)
                {
                    atomsWithEllipsoids.Add(ellipsoidCard.Atom);
                }
                // Groups atoms by EllipsoidStyle in ascending enum order, and a null atom compares
                // as smaller. With styles whose enum values are 2, 0, 2 the order becomes 0, 2, 2.
                // List.Sort is not stable, so atoms sharing a style may change their relative
                // order.
                atomsWithEllipsoids.Sort((CMModel.CMAtom atomA, CMModel.CMAtom atomB) =>
                {
                    if (atomA == null) return -1;
                    if (atomB == null) return 1;
                    CMModel.CMEllipsoidStyle styleA = atomA.EllipsoidStyle;
                    CMModel.CMEllipsoidStyle styleB = atomB.EllipsoidStyle;
                    return styleA > styleB ? 1 : (styleA == styleB ? 0 : -1);
                });
                buffers.Structure = structure;
                buffers.Total = atomsWithEllipsoids.Count;
                buffers.Visible = 0;

                // The true flag makes ProcessSingleColorAtoms fill the axis matrix, zScale and
                // ellipsoid style fields for each atom in the sorted order.
                ProcessSingleColorAtoms(atomsWithEllipsoids, structure, buffers, true);
                if (buffers == null)
                {
                    throw new Exception("CMGraphicsAtomsManager: No buffers available for ellipsoid processing, no ellipsoids will be drawn");
                }

                tempBufferList.Add(buffers);
                EllipsoidBuffersByStructure[structure] = buffers;
                // A copy is stored, so a later edit to the queued list shows up as a difference on
                // the next pass.
                CurrentEllipsoids[structure] = new List<CMGraphicsEllipsoidCard>(ellipsoids);
            }

            AllEllipsoidBuffers = new List<CMGraphicsAtomBuffers>(tempBufferList);
        }

        /// <summary>
        /// Unlike the other passes, this one starts tempBufferList as a copy of the previous
        /// AllLabelBuffers and removes entries as they are invalidated. It also does not skip
        /// invisible structures. Each structure's font card is checked before its label cards, and
        /// a font mismatch discards the labels without comparing them.
        /// </summary>
        private void ProcessLabelLists(CMGraphicsEngine graphicsEngine)
        {
            List<CMGraphicsAtomLabelCard> labels, currentLabels;
            bool buffersAreCurrent = true;
            // Working on a copy lets the cleanup loop below enumerate AllLabelBuffers while
            // removing from tempBufferList, without modifying the collection being enumerated.
            List<CMGraphicsAtomLabelBuffers> tempBufferList = new List<CMGraphicsAtomLabelBuffers>(AllLabelBuffers);

            if (CurrentLabels != null)
            {
                if (LabelsToDraw.Count == 0)
                {
                    AllLabelBuffers = new List<CMGraphicsAtomLabelBuffers>();
                    // CurrentLabels gets a new dictionary instead of being cleared;
                    // FontCardsByStructure is kept, so font cards survive an empty pass.
                    CurrentLabels = new Dictionary<CMModel.CMStructure, List<CMGraphicsAtomLabelCard>>();
                    LabelBuffersByStructure.Clear();
                    return;
                }

                foreach (CMModel.CMStructure structure in LabelsToDraw.Keys)
                {
                    // A font card is built from the structure on every pass and compared with the
                    // stored one through LabelFontCardComparer.
                    CMGraphicsLabelFontCard fontCard = new CMGraphicsLabelFontCard(structure);
                    CMGraphicsLabelFontCard currentFontCard;
                    FontCardsByStructure.TryGetValue(structure, out currentFontCard);
                    // A structure seen for the first time has no stored font card and takes this
                    // branch. That stores its card, which the rebuild loop later indexes directly
                    // through FontCardsByStructure[structure].
                    if (currentFontCard == null || !LabelFontCardComparer.Equals(fontCard, currentFontCard))
                    {
                        fontCard.Regenerate = true;
                        buffersAreCurrent = false;
                        CurrentLabels.Remove(structure);
                        CMGraphicsAtomLabelBuffers buffers;
                        LabelBuffersByStructure.TryGetValue(structure, out buffers);
                        if (buffers != null)
                        {
                            buffers.Clear();
                            tempBufferList.Remove(buffers);
                        }
                        FontCardsByStructure[structure] = fontCard;
                        // Skips the label card comparison, since the structure's buffers are
                        // rebuilt anyway.
                        continue;
                    }

                    labels = LabelsToDraw[structure];
                    if (!CurrentLabels.ContainsKey(structure))
                    {
                        // Structure hitherto invisible
                        buffersAreCurrent = false;
                        continue;
                    }

                    // When the font card matches, the label cards are compared in order under
                    // AtomLabelCardComparer against the recorded list.
                    currentLabels = CurrentLabels[structure];
                    if (!currentLabels.SequenceEqual(labels, AtomLabelCardComparer))
                    {
                        // Check to see if only the label changed for this change, in which case partial regeneration is OK
                        buffersAreCurrent = false;
                        CurrentLabels.Remove(structure);
                        CMGraphicsAtomLabelBuffers buffers;
                        LabelBuffersByStructure.TryGetValue(structure, out buffers);
                        if (buffers != null)
                        {
                            buffers.Clear();
                            tempBufferList.Remove(buffers);
                        }
                        // Counts the cards in the recorded list whose LabelChanged flag is set.
                        int total = currentLabels.Where(card => card.LabelChanged == true).Count();
                        if (total > 0)
                        {
                            // A label only has changed for the card;
                            fontCard.Regenerate = true;
                        }
                    }
                    else if (structure.AtomLabelAutoPosition == true || structure.AtomLabelType == CMModel.CMAtomLabelType.kAtomLabelTypeHeight || structure.AtomLabelType == CMModel.CMAtomLabelType.kAtomLabelTypeHeightFraction)
                    {
                        // An atom has moved so we have to move the label too
                        buffersAreCurrent = false;
                        // A structure with auto-positioned labels or a height label type never
                        // counts as current. Its record and buffers are dropped and rebuilt on
                        // every ProcessLists, even when its cards compare equal.
                        CurrentLabels.Remove(structure);
                        CMGraphicsAtomLabelBuffers buffers;
                        LabelBuffersByStructure.TryGetValue(structure, out buffers);
                        if (buffers != null)
                        {
                            buffers.Clear();
                            tempBufferList.Remove(buffers);
                        }
                    }
                }

                // Remove buffers for labels that have been removed from the list
                foreach (CMGraphicsAtomLabelBuffers buffers in AllLabelBuffers)
                {
                    // Buffers whose structure is no longer queued are cleared and unlinked from
                    // the buffer map and the record. Their font card stays stored.
                    if (!LabelsToDraw.ContainsKey(buffers.Structure))
                    {
                        buffers.Clear();
                        LabelBuffersByStructure.Remove(buffers.Structure);
                        CurrentLabels.Remove(buffers.Structure);
                        tempBufferList.Remove(buffers);
                    }
                }
                // Also reached when every structure was dropped, so AllLabelBuffers then holds
                // only buffers still valid.
                AllLabelBuffers = tempBufferList;
            }

            // Also reached when CurrentLabels is null; tempBufferList is then the unchanged copy
            // of the previous list.
            if (buffersAreCurrent == true)
            {
                // No new atom data
                AllLabelBuffers = new List<CMGraphicsAtomLabelBuffers>(tempBufferList);
                return;
            }

            // Buffers have to be updated
            foreach (CMModel.CMStructure structure in LabelsToDraw.Keys)
            {
                // Structures still tracked keep their buffers, which tempBufferList already
                // carries.
                if (CurrentLabels.ContainsKey(structure) && LabelBuffersByStructure.ContainsKey(structure))
                {
                    continue;
                }
                labels = LabelsToDraw[structure];
                List<CMModel.CMAtom> atomsWithLabels = labels.Select(c => c.Atom).ToList();

                // Create/recreate buffers
                CMGraphicsAtomLabelBuffers buffers;
                // Any buffers still registered for the structure are cleared before a new object
                // takes their place in the map.
                if (LabelBuffersByStructure.ContainsKey(structure))
                {
                    buffers = LabelBuffersByStructure[structure];
                    buffers.Clear();
                    buffers = null;
                }
                buffers = new CMGraphicsAtomLabelBuffers();
                buffers.Structure = structure;
                LabelBuffersByStructure[structure] = buffers;
                // Forcing Regenerate here means the check below always holds in this loop, so
                // GenerateAtomLabels runs for every rebuilt structure before ProcessLabels.
                FontCardsByStructure[structure].Regenerate = true;

                CMGraphicsLabelFontCard fontCard = FontCardsByStructure[structure];
                if (fontCard.Regenerate)
                {
                    // The engine's DPI scale factor is passed on for glyph generation.
                    GenerateAtomLabels(atomsWithLabels, structure, buffers, graphicsEngine.DPIScaleFactor());
                }
                ProcessLabels(atomsWithLabels, structure, buffers);

                tempBufferList.Add(buffers);

                // Update current atom cards
                CurrentLabels[structure] = labels;
            }
            AllLabelBuffers = tempBufferList;
        }

        /// <summary>
        /// Unlike ellipsoids, once any visible structure changes, every structure with vector cards
        /// and no current buffers is rebuilt, including invisible ones.
        /// </summary>
        private void ProcessVectorLists()
        {
            List<CMGraphicsAtomVectorCard> vectors;
            // Set to false by any visible structure that has no record, has changed cards, or has
            // a record but no buffers.
            bool buffersAreCurrent = true;
            List<CMGraphicsAtomVectorBuffers> tempBufferList = new List<CMGraphicsAtomVectorBuffers>();

            // An empty VectorsToDraw drops all records and buffer links. Unlike the ellipsoid and
            // elbow passes, there is no null check on CurrentVectors.
            if (VectorsToDraw.Count == 0)
            {
                AllVectorBuffers = new List<CMGraphicsAtomVectorBuffers>();
                CurrentVectors.Clear();
                VectorBuffersByStructure.Clear();
            }
            else
            {
                foreach (CMModel.CMStructure structure in VectorsToDraw.Keys)
                {
                    if (structure.Visible == false)
                        continue;

                    vectors = VectorsToDraw[structure];
                    // A visible structure without a record, whether new or cleared by
                    // ClearVectorsForStructure, forces the rebuild loop.
                    if (!CurrentVectors.ContainsKey(structure))
                    {
                        // Structure hitherto invisible
                        buffersAreCurrent = false;
                        continue;
                    }

                    List<CMGraphicsAtomVectorCard> currentVectors = CurrentVectors[structure];
                    // The comparison is ordered and element-wise under AtomVectorCardComparer. A
                    // mismatch drops both record and buffers, so the rebuild loop will not skip
                    // the structure.
                    if (!currentVectors.SequenceEqual(vectors, AtomVectorCardComparer))
                    {
                        // Replace all buffers for the structure
                        buffersAreCurrent = false;
                        CurrentVectors.Remove(structure);
                        if (VectorBuffersByStructure.ContainsKey(structure))
                        {
                            VectorBuffersByStructure[structure].Clear();
                            VectorBuffersByStructure.Remove(structure);
                        }
                    }
                    else
                    {
                        // Cards that match but have no registered buffers still force a rebuild.
                        CMGraphicsAtomVectorBuffers buffers;
                        VectorBuffersByStructure.TryGetValue(structure, out buffers);
                        if (buffers != null)
                        {
                            tempBufferList.Add(buffers);
                        }
                        else
                        {
                            buffersAreCurrent = false;
                        }
                    }
                }

                // When nothing changed, only buffers of visible, unchanged structures are kept. An
                // invisible structure's buffers leave AllVectorBuffers but stay in
                // VectorBuffersByStructure.
                if (buffersAreCurrent == true)
                {
                    AllVectorBuffers = tempBufferList;
                    return;
                }

                foreach (CMModel.CMStructure structure in VectorsToDraw.Keys)
                {
                    // Unchanged structures keep their buffers, which tempBufferList already holds.
                    if (CurrentVectors.ContainsKey(structure) && VectorBuffersByStructure.ContainsKey(structure))
                        continue;
                    CMGraphicsAtomVectorBuffers buffers = new CMGraphicsAtomVectorBuffers();
                    List<CMGraphicsAtomVectorCard> v = VectorsToDraw[structure];
                    List<CMModel.CMAtomVector> currentVectors = v.Select(card => card.Vector).ToList();
                    // Cards are reduced to their CMAtomVector before being packed into the new
                    // buffers.
                    ProcessAtomVectors(currentVectors, structure, buffers);
                    tempBufferList.Add(buffers);
                    VectorBuffersByStructure[structure] = buffers;
                    // The queued list itself is recorded, not a copy.
                    CurrentVectors[structure] = v;
                }
                AllVectorBuffers = new List<CMGraphicsAtomVectorBuffers>(tempBufferList);
            }
        }

        private void ProcessElbowLists()
        {
            // ElbowsToDraw, CurrentElbows are Dictionary<CMModel.CMStructure, Dictionary<CMModel.CMAtom, CMGraphicsElbowJointCard>> thus have the form:
            //  { CMStructure1 : { CMAtom1: dataCard1, CMAtom2: dataCardA2 ... }, CMStructure2, {CMatom3 : dataCard3, CMAtom4 : dataCard4 ...},... }

            CMGraphicsElbowJointCard[] elbowCards;
            // If CurrentElbows is null, the comparison block is skipped, this stays true, and
            // AllElbowBuffers becomes an empty list.
            bool buffersAreCurrent = true;
            List<CMGraphicsElbowBuffers> tempBufferList = new List<CMGraphicsElbowBuffers>();

            if (CurrentElbows != null)
            {
                if (ElbowsToDraw.Count == 0)
                {
                    AllElbowBuffers = tempBufferList;
                    CurrentElbows.Clear();
                    ElbowBuffersByStructure.Clear();
                    return;
                }

                foreach (CMModel.CMStructure structure in ElbowsToDraw.Keys)
                {
                    if (structure.Visible == false)
                        continue;

                    // Values.ToArray follows the inner dictionary's enumeration order, and the
                    // comparison with the recorded cards below is made element by element in that
                    // order.
                    elbowCards = ElbowsToDraw[structure].Values.ToArray();

                    // No current elbow cards yet
                    if (!CurrentElbows.ContainsKey(structure))
                    {
                        buffersAreCurrent = false;
                        continue;
                    }

                    CMGraphicsElbowJointCard[] currentElbowCards = CurrentElbows[structure].Values.ToArray();
                    if (!currentElbowCards.SequenceEqual(elbowCards, ElbowCardComparer))
                    {
                        // Replace all buffers for the structure
                        buffersAreCurrent = false;
                        CurrentElbows.Remove(structure);
                        if (ElbowBuffersByStructure.ContainsKey(structure))
                        {
                            ElbowBuffersByStructure[structure].Clear();
                            ElbowBuffersByStructure.Remove(structure);
                        }
                    }
                    else
                    {
                        // Indexes the buffer map directly. This relies on every structure with a
                        // record also having buffers, which the rebuild loop and
                        // ClearElbowsForStructure keep together.
                        tempBufferList.Add(ElbowBuffersByStructure[structure]);
                    }
                }
            }

            if (buffersAreCurrent == true)
            {
                AllElbowBuffers = tempBufferList;
                return;
            }

            // Add elbow buffers
            foreach (CMModel.CMStructure structure in ElbowsToDraw.Keys)
            {
                if (structure.Visible == false)
                    continue;
                // Unchanged structures keep their buffers, which tempBufferList already holds.
                if (CurrentElbows.ContainsKey(structure) && ElbowBuffersByStructure.ContainsKey(structure))
                    continue;

                elbowCards = ElbowsToDraw[structure].Values.ToArray();

                // Plain and non-plain cards go into the same buffers object in two calls, told
                // apart by the boolean passed to ProcessElbowJoints.
                List<CMGraphicsElbowJointCard> plainCards = elbowCards.Where(e => e.IsPlain == true).ToList();
                List<CMGraphicsElbowJointCard> capsuleCards = elbowCards.Where(e => e.IsPlain == false).ToList();

                CMGraphicsElbowBuffers buffers = new CMGraphicsElbowBuffers();
                ProcessElbowJoints(plainCards, structure, true, buffers);
                ProcessElbowJoints(capsuleCards, structure, false, buffers);
                tempBufferList.Add(buffers);

                ElbowBuffersByStructure[structure] = buffers;

                // Update current elbows
                CurrentElbows[structure] = ElbowsToDraw[structure];
            }
            AllElbowBuffers = tempBufferList;
        }

        /// <summary>
        /// Fills one CMGraphicsAtom per atom, with id set to the atom's index in the list, so for
        /// ellipsoids it follows the sorted order. Location comes from fractional coordinates and
        /// colour from the atom. With the ellipsoid flag set, each atom also gets an axis matrix, a
        /// zScale sign and its ellipsoid style.
        /// </summary>
        private void ProcessSingleColorAtoms(List<CMModel.CMAtom> atoms, CMModel.CMStructure structure, CMGraphicsAtomBuffers buffers, bool ellipsoids)
        {
            int arraySize = atoms.Count;
            CMGraphicsAtom[] atomDataArray = new CMGraphicsAtom[arraySize];
            CMUtils.CMMatrix oriMat = structure.OriMat;
            CMUtils.CMMatrix oriMatInversed;
            // The inverse orientation matrix is only used when an ellipsoid is plotted as a
            // sphere.
            CMMatrixMath.Invert(oriMat, out oriMatInversed);

            for (int n = 0; n < arraySize; n++)
            {
                CMModel.CMAtom atom = atoms[n];
                atomDataArray[n].id = n;
                atomDataArray[n].locationX = (float)atom.FracCoordinates.X;
                atomDataArray[n].locationY = (float)atom.FracCoordinates.Y;
                atomDataArray[n].locationZ = (float)atom.FracCoordinates.Z;
                atomDataArray[n].colorR = (float)atom.Color.Red;
                atomDataArray[n].colorG = (float)atom.Color.Green;
                atomDataArray[n].colorB = (float)atom.Color.Blue;
                // Only the translucent rendered sphere style takes its alpha from the structure. A
                // SphereTranslucency of 0.4 gives colorA 0.4, while every other style gets 1.0.
                atomDataArray[n].colorA = (atom.SphereStyle == CMModel.CMSphereStyle.kSphereStyleRenderedTranslucent) ? (float)structure.SphereTranslucency : 1.0f;
                atomDataArray[n].sphereStyle0 = 0;
                // sphereStyle1 carries the atom's sphere style enum as an int, while sphereStyle0
                // is always written as zero.
                atomDataArray[n].sphereStyle1 = (int)atom.SphereStyle;
                atomDataArray[n].selected = atom.Selected ? 1 : 0;
                atomDataArray[n].radius = (float)atom.Radius;
                atomDataArray[n].depthFadingAlpha = 1.0f;
                atomDataArray[n].depthFadingStyle = 0;
                if (ellipsoids == true)
                {
                    CMMatrix xpa;
                    CMVector coord = atom.OrthoCoordinates;
                    CMMatrix axes = atom.OrthoAxes.Clone();
                    // Each axis endpoint is moved to lie at distance EllipsoidSphereRadius from
                    // the atom along its own direction. Through subtract, normalize, scale and
                    // add, an endpoint at coord plus (2, 0, 0) with radius 0.5 becomes coord plus
                    // (0.5, 0, 0). The endpoint is then mapped by the inverse orientation matrix
                    // into that row of xpa.
                    if (atom.PlotEllipsoidAsSphere == true)
                    {
                        xpa = new CMMatrix();
                        double radius = structure.EllipsoidSphereRadius;
                        for (int n0 = 0; n0 < 3; n0++)
                        {
                            CMVector v = axes[n0];
                            v = CMVectorMath.SubtractVector(v, coord);
                            v = CMVectorMath.Normalize(v);
                            v = CMVectorMath.CopyWithScale(v, radius);
                            v = CMVectorMath.Add(v, coord);
                            axes[n0] = v;
                            xpa[n0] = CMMatrixMath.MultiplyVector(oriMatInversed, v);
                        }
                    }
                    else
                    {
                        xpa = atom.XPA;
                    }
                    // Matrix element [i, j] is written to the field whose suffix reads j then i,
                    // so orthoAxes10 receives Matrix[0, 1].
                    atomDataArray[n].orthoAxes00 = (float)xpa.Matrix[0, 0];
                    atomDataArray[n].orthoAxes10 = (float)xpa.Matrix[0, 1];
                    atomDataArray[n].orthoAxes20 = (float)xpa.Matrix[0, 2];
                    atomDataArray[n].orthoAxes01 = (float)xpa.Matrix[1, 0];
                    atomDataArray[n].orthoAxes11 = (float)xpa.Matrix[1, 1];
                    atomDataArray[n].orthoAxes21 = (float)xpa.Matrix[1, 2];
                    atomDataArray[n].orthoAxes02 = (float)xpa.Matrix[2, 0];
                    atomDataArray[n].orthoAxes12 = (float)xpa.Matrix[2, 1];
                    atomDataArray[n].orthoAxes22 = (float)xpa.Matrix[2, 2];

                    // Assume that the x axes are aligned with r1, r2 and r3, originating at atom.OrthoCoordinates (coord)
                    // Normal to plane is cross(r1, r2);
                    // r3 vector is then normalised and compared with the normal;
                    vec3 r1, r2, r3, normal, recentredR3;
                    // Axis vectors are taken relative to the atom's position, using the axes
                    // rescaled above when the ellipsoid is plotted as a sphere.
                    r1.x = (float)(axes.Matrix[0, 0] - coord.X);
                    r1.y = (float)(axes.Matrix[0, 1] - coord.Y);
                    r1.z = (float)(axes.Matrix[0, 2] - coord.Z);
                    r2.x = (float)(axes.Matrix[1, 0] - coord.X);
                    r2.y = (float)(axes.Matrix[1, 1] - coord.Y);
                    r2.z = (float)(axes.Matrix[1, 2] - coord.Z);
                    r3.x = (float)(axes.Matrix[2, 0] - coord.X);
                    r3.y = (float)(axes.Matrix[2, 1] - coord.Y);
                    r3.z = (float)(axes.Matrix[2, 2] - coord.Z);

                    normal = glm.cross(r1, r2);
                    normal = glm.normalize(normal);
                    recentredR3 = glm.normalize(r3);
                    // Both vectors are unit length, so dist ranges from 0 when r3 lies along
                    // cross(r1, r2) to 2 when it points opposite. For orthogonal axes, a
                    // right-handed set gives zScale 1 and a left-handed set gives -1.
                    float dist = glm.length(recentredR3 - normal);
                    atomDataArray[n].zScale = (dist > 0.5f) ? -1 : 1;

                    // Current usage - draw front ellipsoids as opaque
                    atomDataArray[n].ellipsoidStyle0 = IsEllipsoidStyleTransparent(atom.EllipsoidStyle) ? 1 : 2;
                    atomDataArray[n].ellipsoidStyle1 = (int)atom.EllipsoidStyle;
                }
            }

            // The structs are written one after another into a single unmanaged block sized for
            // the whole array. gl.BufferData copies that memory, which is why the block can be
            // freed right after the upload.
            IntPtr vect = Marshal.AllocHGlobal(CMGraphicsAtom.Size * arraySize);
            // A separate cursor is advanced so that vect still points to the start for BufferData
            // and FreeHGlobal.
            IntPtr addr = new IntPtr(vect.ToInt64());
            for (int n = 0; n < arraySize; n++)
            {
                // The false argument skips freeing old contents at the target, which is freshly
                // allocated memory.
                Marshal.StructureToPtr(atomDataArray[n], addr, false);
                addr += CMGraphicsAtom.Size;
            }

            gl.BindBuffer(ArrayBufferTarget, buffers.DataBufferOne);
            gl.BufferData(ArrayBufferTarget, arraySize * CMGraphicsAtom.Size, vect, BufferUsage);

            // DataBufferTwo receives the same data only when the context version is Default;
            // otherwise only DataBufferOne is filled.
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                gl.BindBuffer(ArrayBufferTarget, buffers.DataBufferTwo);
                gl.BufferData(ArrayBufferTarget, arraySize * CMGraphicsAtom.Size, vect, BufferUsage);
            }
            // Binding buffer 0 leaves no buffer bound to the target after the upload.
            gl.BindBuffer(ArrayBufferTarget, 0);

            Marshal.FreeHGlobal(vect);
        }
    }
}
