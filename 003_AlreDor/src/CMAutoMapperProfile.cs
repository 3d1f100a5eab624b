/*
 * Registers the AutoMapper maps that turn model objects (atom descriptors, sites, bonds, vectors,
 * annotations, volumetric data, structures and preferences) into view-model rows and selections,
 * and that copy model objects onto objects of the same type. Reference-typed members such as
 * colours, coordinates, directions and reflectivities are mapped from the result of their Clone()
 * call, so the destination gets the object Clone() returns rather than the source's own reference.
 * Links to other objects, derived display text, commands and previews are ignored and left for the
 * caller to fill. Three resolvers on the descriptor-to-row map read and write the destination row
 * itself, and fall back to the row's first child when there is no descriptor.
 */
using System;
using System.Linq;
using CMUtils;
using CMUtils.Internal;
using AutoMapper;
using AlreDor.Model;
using AlreDor.ViewModel;
using System.Windows;
using AlreDor.CMGraphics;

namespace AlreDor
{
    /// <summary>
    /// The maps in this profile take effect only once an AutoMapper configuration is built from it.
    /// Map calls between the listed type pairs then use these rules.
    /// </summary>
    public class CMAutoMapperProfile : Profile
    {
        /// <summary>
        /// Every map is declared in this constructor. A destination member that is neither mapped
        /// nor ignored here is filled by AutoMapper's name-matching convention. If the
        /// configuration is validated, any unmatched member is reported, so the ignore lists must
        /// keep up with new properties.
        /// </summary>
        public CMAutoMapperProfile()
        {
            // The three cloned members take the objects Clone() returns, not the descriptor's
            // references. Each ignored member (the site link, orthogonal coordinates, X/Y/Z, ID,
            // reflectivity, label bearing, XPA and OrthoAxes) keeps the value the destination
            // already has and must be set by the caller after mapping.
            CreateMap<AlreDor.Model.CMAtomDescriptor, AlreDor.Model.CMAtom>()
                .ForMember(s => s.FracCoordinates, opt => opt.MapFrom(st => st.FracCoordinates.Clone()))
                .ForMember(s => s.Color, opt => opt.MapFrom(st => st.Color.Clone()))
                .ForMember(s => s.Occupants, opt => opt.MapFrom(st => st.Occupants.Clone()))
                .ForMember(s => s.Site, opt => opt.Ignore())
                .ForMember(s => s.OrthoCoordinates, opt => opt.Ignore())
                .ForMember(s => s.XPA, opt => opt.Ignore())
                .ForMember(s => s.OrthoAxes, opt => opt.Ignore())
                .ForMember(s => s.AtomID, opt => opt.Ignore())
                .ForMember(s => s.Reflectivity, opt => opt.Ignore())
                .ForMember(s => s.LabelBearing, opt => opt.Ignore())
                .ForMember(s => s.X, opt => opt.Ignore())
                .ForMember(s => s.Y, opt => opt.Ignore())
                .ForMember(s => s.Z, opt => opt.Ignore());
            // Site-specific values (sigma, count in cell, coordination number, thermal ellipsoid,
            // ID, charge, notes) are not taken from the descriptor and must be set by the caller.
            CreateMap<AlreDor.Model.CMAtomDescriptor, AlreDor.Model.CMSite>()
                .ForMember(s => s.Color, opt => opt.MapFrom(st => st.Color.Clone()))
                .ForMember(s => s.FracCoordinates, opt => opt.MapFrom(st => st.FracCoordinates.Clone()))
                .ForMember(s => s.Occupants, opt => opt.MapFrom(st => st.Occupants.Clone()))
                .ForMember(s => s.SigmaFrac, opt => opt.Ignore())
                .ForMember(s => s.NumInCell, opt => opt.Ignore())
                .ForMember(s => s.CoordNum, opt => opt.Ignore())
                .ForMember(s => s.ThermalEllipsoid, opt => opt.Ignore())
                .ForMember(s => s.SiteID, opt => opt.Ignore())
                .ForMember(s => s.Charge, opt => opt.Ignore())
                .ForMember(s => s.Notes, opt => opt.Ignore());
            // The Multiplicity, OccupancyString and UisoString resolvers receive both the source
            // descriptor and the destination row. Each one writes its result into the row before
            // returning it, so the row holds the same value whether it is read inside the resolver
            // or after AutoMapper assigns it. ReverseMap also registers the row-to-descriptor
            // direction.
            CreateMap<CMAtomDescriptor, VMAtom>()
                .ForMember(s => s.Descriptor, opt => opt.Ignore())
                .ForMember(s => s.Children, opt => opt.Ignore())
                .ForMember(s => s.IsExpanded, opt => opt.Ignore())
                .ForMember(s => s.IsVisible, opt => opt.Ignore())
                .ForMember(s => s.Parent, opt => opt.Ignore())
                .ForMember(s => s.Level, opt => opt.Ignore())
                .ForMember(s => s.CoordinationString, opt => opt.Ignore())
                .ForMember(s => s.Multiplicity, opt => opt.MapFrom((AlreDor.Model.CMAtomDescriptor descriptor, VMAtom atomRow) =>
                {
                    // The descriptor for the row is the source itself when there is one.
                    // Otherwise, when the row's Children collection is set, it is the Descriptor
                    // of the first child. With neither, d stays null.
                    AlreDor.Model.CMAtomDescriptor d = null;
                    if (descriptor != null)
                        d = descriptor;
                    else if (atomRow.Children != null)
                    {
                        // FirstOrDefault returns null on an empty child list, so an empty group
                        // row also leaves d null.
                        VMAtom c0 = atomRow.Children.FirstOrDefault();
                        if (c0 != null)
                            d = c0.Descriptor;
                    }
                    // Only sites carry a count in the cell. For example, a CMSite with NumInCell 4
                    // gives Multiplicity 4. For any other descriptor type, or a null d, the row's
                    // current Multiplicity is returned unchanged.
                    if (d is CMSite s)
                        atomRow.Multiplicity = s.NumInCell;
                    // Children is ignored by this map, so the fallback above sees whatever
                    // children the destination row already holds.
                    return atomRow.Multiplicity;
                }))
                .ForMember(s => s.OccupancyString, opt => opt.MapFrom((AlreDor.Model.CMAtomDescriptor descriptor, VMAtom atomRow) =>
                {
                    // This is the same descriptor lookup as for Multiplicity: the source first,
                    // then the first child's Descriptor.
                    AlreDor.Model.CMAtomDescriptor d = null;
                    if (descriptor != null)
                        d = descriptor;
                    else if (atomRow.Children != null)
                    {
                        VMAtom c0 = atomRow.Children.FirstOrDefault();
                        if (c0 != null)
                            d = c0.Descriptor;
                    }
                    // A row whose Children collection is set is treated as a group row and shows
                    // its own Label. Only a row without children uses the descriptor's
                    // symbol-or-occupancy text, so the d found above is used in that branch alone.
                    if (atomRow.Children != null)
                        atomRow.OccupancyString = atomRow.Label;
                    else
                        atomRow.OccupancyString = d.SymbolOrOccupancyString();
                    // Returning the row's property makes the value AutoMapper assigns equal to the
                    // one just written.
                    return atomRow.OccupancyString;
                }))
                .ForMember(s => s.UisoString, opt => opt.MapFrom((AlreDor.Model.CMAtomDescriptor descriptor, VMAtom atomRow) =>
                {
                    // The same lookup is done again, so a group row with no source descriptor
                    // takes its Uiso text from its first child's site.
                    AlreDor.Model.CMAtomDescriptor d = null;
                    if (descriptor != null)
                        d = descriptor;
                    else if (atomRow.Children != null)
                    {
                        VMAtom c0 = atomRow.Children.FirstOrDefault();
                        if (c0 != null)
                            d = c0.Descriptor;
                    }
                    // A non-site descriptor, or a null d, leaves UisoString as the row already has
                    // it.
                    if (d is CMSite s)
                    {
                        // The value is formatted with three decimals in the invariant culture, so
                        // the decimal separator is always a point: UIso 0.01234 becomes "0.012". A
                        // site with no thermal ellipsoid shows "-" instead.
                        if (s.ThermalEllipsoid != null)
                            atomRow.UisoString = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F3}",s.ThermalEllipsoid.UIso);
                        else
                            atomRow.UisoString = "-";
                    }
                    return atomRow.UisoString;
                }))
                .ForMember(s => s.XString, opt => opt.Ignore())
                .ForMember(s => s.YString, opt => opt.Ignore())
                .ForMember(s => s.ZString, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ForMember(s => s.PreviewDescription, opt => opt.Ignore())
                .ForMember(s => s.CanDrawSolidPolyhedra, opt => opt.Ignore())
                .ReverseMap();
            // Mapping an atom onto a row ignores every derived display field, including the three
            // computed in the descriptor map. An atom map therefore leaves Multiplicity,
            // OccupancyString and UisoString as the row had them. Only name-matched members move
            // in either direction.
            CreateMap<CMAtom, VMAtom>()
                .ForMember(s => s.Descriptor, opt => opt.Ignore())
                .ForMember(s => s.Children, opt => opt.Ignore())
                .ForMember(s => s.IsExpanded, opt => opt.Ignore())
                .ForMember(s => s.IsVisible, opt => opt.Ignore())
                .ForMember(s => s.Parent, opt => opt.Ignore())
                .ForMember(s => s.Level, opt => opt.Ignore())
                .ForMember(s => s.CoordinationString, opt => opt.Ignore())
                .ForMember(s => s.Multiplicity, opt => opt.Ignore())
                .ForMember(s => s.OccupancyString, opt => opt.Ignore())
                .ForMember(s => s.UisoString, opt => opt.Ignore())
                .ForMember(s => s.XString, opt => opt.Ignore())
                .ForMember(s => s.YString, opt => opt.Ignore())
                .ForMember(s => s.ZString, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ForMember(s => s.PreviewDescription, opt => opt.Ignore())
                .ForMember(s => s.CanDrawSolidPolyhedra, opt => opt.Ignore())
                .ReverseMap();
            // A row-to-row copy carries display values across but keeps the target's tree position
            // (Parent, Children, Level), its expansion and visibility state, its descriptor link
            // and its preview. This lets a row be refreshed in place without moving it in the
            // tree.
            CreateMap<VMAtom, VMAtom>()
                .ForMember(s => s.Descriptor, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ForMember(s => s.PreviewDescription, opt => opt.Ignore())
                .ForMember(s => s.IsExpanded, opt => opt.Ignore())
                .ForMember(s => s.Children, opt => opt.Ignore())
                .ForMember(s => s.Parent, opt => opt.Ignore())
                .ForMember(s => s.Level, opt => opt.Ignore())
                .ForMember(s => s.IsVisible, opt => opt.Ignore());

            // Commands, the distance explorer, the structure link, the preview and the loading and
            // changed flags belong to the view model and are ignored. The ForMember after
            // ReverseMap applies only to the view-model-to-specification direction, so mapping
            // back keeps the specification's own CoordinationDescription.
            CreateMap<CMBondSpecification, VMBondSpecification>()
                .ForMember(s => s.ToSelectCommand, opt => opt.Ignore())
                .ForMember(s => s.FromSelectCommand, opt => opt.Ignore())
                .ForMember(s => s.HasMaxDistanceChanged, opt => opt.Ignore())
                .ForMember(s => s.BondSpecification, opt => opt.Ignore())
                .ForMember(s => s.BondStyles, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ForMember(s => s.PreviewDescription, opt => opt.Ignore())
                .ForMember(s => s.ExploreDistancesCommand, opt => opt.Ignore())
                .ForMember(s => s.DistanceExplorer, opt => opt.Ignore())
                .ForMember(s => s.Structure, opt => opt.Ignore())
                .ForMember(s => s.LoadingDistances, opt => opt.Ignore())
                .ReverseMap()
                .ForMember(s => s.CoordinationDescription, opt => opt.Ignore());
            // Reflectivity is checked for null first, so a bond without one copies as null instead
            // of calling Clone on null. The colours are cloned without that check. The Atom1,
            // Atom2 and Spec links are not copied, so the caller must attach the copy to its atoms
            // and specification.
            CreateMap<CMBond, CMBond>()
                .ForMember(s => s.Color1, opt => opt.MapFrom(st => st.Color1.Clone()))
                .ForMember(s => s.Color2, opt => opt.MapFrom(st => st.Color2.Clone()))
                .ForMember(s => s.Reflectivity, opt => opt.MapFrom(st => st.Reflectivity == null ? null : st.Reflectivity.Clone()))
                .ForMember(s => s.Atom1, opt => opt.Ignore())
                .ForMember(s => s.Atom2, opt => opt.Ignore())
                .ForMember(s => s.Spec, opt => opt.Ignore());
            // The colour, direction and both coordinate sets are cloned. HostAtom is ignored, so
            // the copy keeps whatever host the destination already has until the caller sets it.
            CreateMap<CMAtomVector, CMAtomVector>()
                .ForMember(s => s.Color, opt => opt.MapFrom(st => st.Color.Clone()))
                .ForMember(s => s.Direction, opt => opt.MapFrom(st => st.Direction.Clone()))
                .ForMember(s => s.FracCoordinates, opt => opt.MapFrom(st => st.FracCoordinates.Clone()))
                .ForMember(s => s.OrthoCoordinates, opt => opt.MapFrom(st => st.OrthoCoordinates.Clone()))
                .ForMember(s => s.HostAtom, opt => opt.Ignore());
            // Stroke and fill colours are cloned, and every other annotation member is copied by
            // name.
            CreateMap<CMAnnotation, CMAnnotation>()
                .ForMember(s => s.StrokeColor, opt => opt.MapFrom(st => st.StrokeColor.Clone()))
                .ForMember(s => s.FillColor, opt => opt.MapFrom(st => st.FillColor.Clone()));
            // Line annotations clone their colours as the base annotation map does.
            CreateMap<CMAnnotationLine, CMAnnotationLine>()
                .ForMember(s => s.StrokeColor, opt => opt.MapFrom(st => st.StrokeColor.Clone()))
                .ForMember(s => s.FillColor, opt => opt.MapFrom(st => st.FillColor.Clone()));
            // Text annotations get their own self-map and clone their colours in the same way as
            // the base and line maps.
            CreateMap<CMAnnotationText, CMAnnotationText>()
                .ForMember(s => s.StrokeColor, opt => opt.MapFrom(st => st.StrokeColor.Clone()))
                .ForMember(s => s.FillColor, opt => opt.MapFrom(st => st.FillColor.Clone()));
            // Colours, the threshold, the input range, the counts and the plot range bounds are
            // taken from Clone(). GraphicsVolume and the VolumeComplete and PreviewComplete flags
            // are ignored, so the copy keeps its own graphics object and completion state.
            CreateMap<CMVolumetricDataset, CMVolumetricDataset>()
                .ForMember(s => s.MinSurfaceColor, opt => opt.MapFrom(st => st.MinSurfaceColor.Clone()))
                .ForMember(s => s.MaxSurfaceColor, opt => opt.MapFrom(st => st.MaxSurfaceColor.Clone()))
                .ForMember(s => s.TruncationColor, opt => opt.MapFrom(st => st.TruncationColor.Clone()))
                .ForMember(s => s.Threshold, opt => opt.MapFrom(st => st.Threshold.Clone()))
                .ForMember(s => s.InputDataRange, opt => opt.MapFrom(st => st.InputDataRange.Clone()))
                .ForMember(s => s.NumInputData, opt => opt.MapFrom(st => st.NumInputData.Clone()))
                .ForMember(s => s.NumVoxels, opt => opt.MapFrom(st => st.NumVoxels.Clone()))
                .ForMember(s => s.PlotRangeMin, opt => opt.MapFrom(st => st.PlotRangeMin.Clone()))
                .ForMember(s => s.PlotRangeMax, opt => opt.MapFrom(st => st.PlotRangeMax.Clone()))
                .ForMember(s => s.GraphicsVolume, opt => opt.Ignore())
                .ForMember(s => s.VolumeComplete, opt => opt.Ignore())
                .ForMember(s => s.PreviewComplete, opt => opt.Ignore());

            //Selections
            CreateMap<CMAtom, VMAtomSelection>()
                .ForMember(s => s.Descriptor, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ForMember(s => s.PreviewDescription, opt => opt.Ignore())
                .ForMember(s => s.CanDrawSolidPolyhedra, opt => opt.Ignore());
            // A bond selection takes the bond's values by name. The Bond link and the preview
            // members are ignored and left for the caller.
            CreateMap<CMBond, VMBondSelection>()
                .ForMember(s => s.Bond, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ForMember(s => s.PreviewDescription, opt => opt.Ignore());
            // U, V, W and the AtomVector link are ignored, so this map does not fill them from the
            // vector.
            CreateMap<CMAtomVector, VMAtomVectorSelection>()
                .ForMember(s => s.U, opt => opt.Ignore())
                .ForMember(s => s.V, opt => opt.Ignore())
                .ForMember(s => s.W, opt => opt.Ignore())
                .ForMember(s => s.AtomVector, opt => opt.Ignore());
            // The Annotation link and the start and end positions are ignored in the forward
            // direction. ReverseMap adds the selection-to-line direction, which copies the other
            // edited values back onto the annotation by name.
            CreateMap<CMAnnotationLine, VMLineAnnotationSelection>()
                .ForMember(s => s.Annotation, opt => opt.Ignore())
                .ForMember(s => s.XStartPosition, opt => opt.Ignore())
                .ForMember(s => s.YStartPosition, opt => opt.Ignore())
                .ForMember(s => s.XEndPosition, opt => opt.Ignore())
                .ForMember(s => s.YEndPosition, opt => opt.Ignore())
                .ReverseMap();
            // Font, alignment, position and size members, the Selection object and the Annotation
            // link are not read from the annotation by this map. ReverseMap registers the
            // selection-to-annotation direction for the remaining members.
            CreateMap<CMAnnotationText, VMTextAnnotationSelection>()
                .ForMember(s => s.Annotation, opt => opt.Ignore())
                .ForMember(s => s.Selection, opt => opt.Ignore())
                .ForMember(s => s.IsBold, opt => opt.Ignore())
                .ForMember(s => s.IsItalic, opt => opt.Ignore())
                .ForMember(s => s.IsUnderline, opt => opt.Ignore())
                .ForMember(s => s.IsSuperscript, opt => opt.Ignore())
                .ForMember(s => s.IsSubscript, opt => opt.Ignore())
                .ForMember(s => s.FontFamily, opt => opt.Ignore())
                .ForMember(s => s.FontTypeface, opt => opt.Ignore())
                .ForMember(s => s.FontSize, opt => opt.Ignore())
                .ForMember(s => s.FontColor, opt => opt.Ignore())
                .ForMember(s => s.IsLeftAlignment, opt => opt.Ignore())
                .ForMember(s => s.IsCentreAlignment, opt => opt.Ignore())
                .ForMember(s => s.IsRightAlignment, opt => opt.Ignore())
                .ForMember(s => s.IsFullAlignment, opt => opt.Ignore())
                .ForMember(s => s.XPosition, opt => opt.Ignore())
                .ForMember(s => s.YPosition, opt => opt.Ignore())
                .ForMember(s => s.Width, opt => opt.Ignore())
                .ForMember(s => s.Height, opt => opt.Ignore())
                .ReverseMap();
            // Copying one reflectivity view model onto another keeps the target's Name, so only
            // the material values move.
            CreateMap<VMReflectivity, VMReflectivity>().ForMember(s => s.Name, opt => opt.Ignore());
            // The forward view-model-to-model direction maps every member by name. The ForMember
            // after ReverseMap applies to the model-to-view-model direction, where Name is left as
            // the view model has it.
            CreateMap<VMReflectivity, CMReflectivity>()
                .ReverseMap()
                .ForMember(s => s.Name, opt => opt.Ignore());
            // The Miller indices H, K and L, the LatticePlane link and the label texts are ignored
            // going to the view model. In the reverse direction, OrthoNormal and FracNormal are
            // ignored, so a plane mapped back keeps its own normals.
            CreateMap<CMLatticePlane, VMLatticePlane>()
                .ForMember(s => s.H, opt => opt.Ignore())
                .ForMember(s => s.K, opt => opt.Ignore())
                .ForMember(s => s.L, opt => opt.Ignore())
                .ForMember(s => s.LatticePlane, opt => opt.Ignore())
                .ForMember(s => s.Label, opt => opt.Ignore())
                .ForMember(s => s.FormattedLabel, opt => opt.Ignore())
                .ForMember(s => s.TaggedLabelInBrackets, opt => opt.Ignore())
                .ReverseMap()
                .ForMember(s => s.OrthoNormal, opt => opt.Ignore())
                .ForMember(s => s.FracNormal, opt => opt.Ignore());
            // A legend row takes descriptor values by name. Its Descriptor link and Preview are
            // ignored, and ReverseMap lets row values flow back to a descriptor.
            CreateMap<CMAtomDescriptor, VMLegendRow>()
                .ForMember(s => s.Descriptor, opt => opt.Ignore())
                .ForMember(s => s.Preview, opt => opt.Ignore())
                .ReverseMap();
            // The plot specs, axes, five reflectivities, view direction and plot centre are
            // cloned. The orientation matrix's clone is cast to CMMatrix for assignment to OriMat.
            // Atoms and Annotations are ignored, so the destination keeps its own collections, and
            // these must be filled separately.
            CreateMap<CMStructure, CMStructure>()
                .ForMember(s => s.PlotSpecs, opt => opt.MapFrom(st => st.PlotSpecs.Clone()))
                .ForMember(s => s.Axes, opt => opt.MapFrom(st => st.Axes.Clone()))
                .ForMember(s => s.AtomReflectivity, opt => opt.MapFrom(st => st.AtomReflectivity.Clone()))
                .ForMember(s => s.BondReflectivity, opt => opt.MapFrom(st => st.BondReflectivity.Clone()))
                .ForMember(s => s.PolyReflectivity, opt => opt.MapFrom(st => st.PolyReflectivity.Clone()))
                .ForMember(s => s.SurfaceReflectivity, opt => opt.MapFrom(st => st.SurfaceReflectivity.Clone()))
                .ForMember(s => s.PlaneReflectivity, opt => opt.MapFrom(st => st.PlaneReflectivity.Clone()))
                .ForMember(s => s.OriMat, opt => opt.MapFrom(st => (CMMatrix)st.OriMat.Clone()))
                .ForMember(s => s.ViewDn, opt => opt.MapFrom(st => st.ViewDn.Clone()))
                .ForMember(s => s.PlotCentre, opt => opt.MapFrom(st => st.PlotCentre.Clone()))
                .ForMember(s => s.Atoms, opt => opt.Ignore())
                .ForMember(s=>s.Annotations,opt=>opt.Ignore());
            // The three light directions, the background gradient and the background colour are
            // cloned. Other plot settings copy by name.
            CreateMap<CMPlotSpecs, CMPlotSpecs>()
                .ForMember(s => s.LightDirection1, opt => opt.MapFrom(st => st.LightDirection1.Clone()))
                .ForMember(s => s.LightDirection2, opt => opt.MapFrom(st => st.LightDirection2.Clone()))
                .ForMember(s => s.LightDirection3, opt => opt.MapFrom(st => st.LightDirection3.Clone()))
                .ForMember(s => s.BackGradient, opt => opt.MapFrom(st => st.BackGradient.Clone()))
                .ForMember(s => s.BackColor, opt => opt.MapFrom(st => st.BackColor.Clone()));
            // Each axis colour and the axes' reflectivity are cloned.
            CreateMap<CMCrystalAxes, CMCrystalAxes>()
                .ForMember(s => s.XColor, opt => opt.MapFrom(st => st.XColor.Clone()))
                .ForMember(s => s.YColor, opt => opt.MapFrom(st => st.YColor.Clone()))
                .ForMember(s => s.ZColor, opt => opt.MapFrom(st => st.ZColor.Clone()))
                .ForMember(s => s.Reflectivity, opt => opt.MapFrom(st => st.Reflectivity.Clone()));
            // Every colour, light direction, reflectivity and the lattice-plane indices listed
            // here are taken from Clone(). Unlisted preference members copy by name.
            CreateMap<CMPreferences, CMPreferences>()
                .ForMember(s => s.LightDirection1, opt => opt.MapFrom(st => st.LightDirection1.Clone()))
                .ForMember(s => s.LightDirection2, opt => opt.MapFrom(st => st.LightDirection2.Clone()))
                .ForMember(s => s.LightDirection3, opt => opt.MapFrom(st => st.LightDirection3.Clone()))
                .ForMember(s => s.BackGradient, opt => opt.MapFrom(st => st.BackGradient.Clone()))
                .ForMember(s => s.BackColor, opt => opt.MapFrom(st => st.BackColor.Clone()))
                .ForMember(s => s.AxialVectorXColor, opt => opt.MapFrom(st => st.AxialVectorXColor.Clone()))
                .ForMember(s => s.AxialVectorYColor, opt => opt.MapFrom(st => st.AxialVectorYColor.Clone()))
                .ForMember(s => s.AxialVectorZColor, opt => opt.MapFrom(st => st.AxialVectorZColor.Clone()))
                .ForMember(s => s.UnitCellFrameColor, opt => opt.MapFrom(st => st.UnitCellFrameColor.Clone()))
                .ForMember(s => s.UnitCellFaceColor, opt => opt.MapFrom(st => st.UnitCellFaceColor.Clone()))
                .ForMember(s => s.BondColor1, opt => opt.MapFrom(st => st.BondColor1.Clone()))
                .ForMember(s => s.BondColor2, opt => opt.MapFrom(st => st.BondColor2.Clone()))
                .ForMember(s => s.BondReflectivity, opt => opt.MapFrom(st => st.BondReflectivity.Clone()))
                .ForMember(s => s.AtomReflectivity, opt => opt.MapFrom(st => st.AtomReflectivity.Clone()))
                .ForMember(s => s.PolyhedronReflectivity, opt => opt.MapFrom(st => st.PolyhedronReflectivity.Clone()))
                .ForMember(s => s.LatticePlaneReflectivity, opt => opt.MapFrom(st => st.LatticePlaneReflectivity.Clone()))
                .ForMember(s => s.LatticePlaneIndices, opt => opt.MapFrom(st => st.LatticePlaneIndices.Clone()))
                .ForMember(s => s.LatticePlaneColor, opt => opt.MapFrom(st => st.LatticePlaneColor.Clone()))
                .ForMember(s => s.SurfaceReflectivity, opt => opt.MapFrom(st => st.SurfaceReflectivity.Clone()))
                .ForMember(s => s.SurfaceColor, opt => opt.MapFrom(st => st.SurfaceColor.Clone()))
                .ForMember(s => s.VolumeMinSurfaceColor, opt => opt.MapFrom(st => st.VolumeMinSurfaceColor.Clone()))
                .ForMember(s => s.VolumeMaxSurfaceColor, opt => opt.MapFrom(st => st.VolumeMaxSurfaceColor.Clone()))
                .ForMember(s => s.VolumeTruncationColor, opt => opt.MapFrom(st => st.VolumeTruncationColor.Clone()))
                .ForMember(s => s.LightDirection4, opt => opt.MapFrom(st => st.LightDirection4.Clone()))
                .ForMember(s => s.AxesReflectivity, opt => opt.MapFrom(st => st.AxesReflectivity.Clone()));
        }
    }
}
