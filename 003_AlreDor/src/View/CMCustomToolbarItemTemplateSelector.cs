/*
 * Chooses the WPF DataTemplate for a toolbar item by testing the item's runtime type against a
 * fixed chain of toolbar item classes. On a match it hands the matching private field and a
 * resource key string to GetTemplate, which is inherited from CMToolbarItemTemplateSelector. Each
 * field is passed by ref, so that helper is able to write a resolved template back into the field
 * for later calls. The chain stops at the first type that matches.
 */
using AlreDor.ViewModel;
using MelteVan;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Holds one DataTemplate slot per handled toolbar item type. No template is assigned here; the
    /// slots are reached only through the ref arguments below.
    /// </summary>
    public class CMCustomToolbarItemTemplateSelector: CMToolbarItemTemplateSelector {

        /// <summary>
        /// Each field is paired with a resource key string of the same name in SelectTemplate;
        /// renaming one without the other breaks that pairing.
        /// </summary>
        private DataTemplate RangeItemToolbarTemplate;
        private DataTemplate ClusterItemToolbarTemplate;
        private DataTemplate TidyItemToolbarTemplate;
        private DataTemplate ViewDirectionItemToolbarTemplate;
        private DataTemplate SpinItemToolbarTemplate;
        private DataTemplate RotatorItemToolbarTemplate;
        private DataTemplate RotateMoleculeItemToolbarTemplate;
        private DataTemplate AnnotationItemToolbarTemplate;
        private DataTemplate OrientationMoleculeToCrystalItemToolbarTemplate;
        private DataTemplate AnimateItemToolbarTemplate;
        private DataTemplate TwoItemToolbarTemplate;
        private DataTemplate MotifItemToolbarTemplate;
        private DataTemplate AnimationItemToolbarTemplate;
        private DataTemplate UnitsItemToolbarTemplate;
        private DataTemplate ToolsItemToolbarTemplate;
        private DataTemplate VibrateItemToolbarTemplate;
        private DataTemplate RelaxItemToolbarTemplate;

        /// <summary>
        /// The null check is covered by the is test as well, since is yields false for null.
        /// </summary>
        public override DataTemplate SelectTemplate(Object item, DependencyObject container) {
            // Anything that is not a CMIToolbarItem, and any toolbar item of a type not listed
            // here, reaches base.SelectTemplate below.
            if (item != null && item is CMIToolbarItem) {
                // The tests run in this order and the first success returns. If one listed item
                // class derives from another, the derived class must be tested before its base, or
                // it will get the base class's template.
                if (item is CMToolbarRangeItem) {
                    return GetTemplate(ref RangeItemToolbarTemplate, "RangeItemToolbarTemplate", container); }
                else if (item is CMToolbarViewDirectionItem) {
                    return GetTemplate(ref ViewDirectionItemToolbarTemplate, "ViewDirectionItemToolbarTemplate", container); }
                else if (item is CMToolbarRotatorItem) {
                    return GetTemplate(ref RotatorItemToolbarTemplate, "RotatorItemToolbarTemplate", container); }
                else if (item is CMToolbarClusterItem) {
                    return GetTemplate(ref ClusterItemToolbarTemplate, "ClusterItemToolbarTemplate", container); }
                else if (item is CMToolbarTidyItem) {
                    return GetTemplate(ref TidyItemToolbarTemplate, "TidyItemToolbarTemplate", container); }
                else if (item is CMToolbarSpinItem) {
                    return GetTemplate(ref SpinItemToolbarTemplate, "SpinItemToolbarTemplate", container); }
                else if (item is CMToolbarRotateMoleculeItem) {
                    return GetTemplate(ref RotateMoleculeItemToolbarTemplate, "RotateMoleculeItemToolbarTemplate", container); }
                else if (item is CMToolbarAnnotationItem) {
                    return GetTemplate(ref AnnotationItemToolbarTemplate, "AnnotationItemToolbarTemplate", container); }
                else if (item is CMToolbarOrientationItemMoleculeToCrystal) {
                    return GetTemplate(ref OrientationMoleculeToCrystalItemToolbarTemplate, "OrientationMoleculeToCrystalItemToolbarTemplate", container); }
                else if (item is CMToolbarAnimateItem) {
                    return GetTemplate(ref AnimateItemToolbarTemplate, "AnimateItemToolbarTemplate", container); }
                else if (item is CMToolbarMotifItem) {
                    return GetTemplate(ref MotifItemToolbarTemplate, "MotifItemToolbarTemplate", container); }
                else if (item is CMToolbarTwoItem) {
                    return GetTemplate(ref TwoItemToolbarTemplate, "TwoItemToolbarTemplate", container); }
                else if (item is CMToolbarAnimationItem) {
                    return GetTemplate(ref AnimationItemToolbarTemplate, "AnimationItemToolbarTemplate", container); }
                else if (item is CMToolbarUnitsItem) {
                    return GetTemplate(ref UnitsItemToolbarTemplate, "UnitsItemToolbarTemplate", container); }
                else if (item is CMToolbarToolsItem) {
                    return GetTemplate(ref ToolsItemToolbarTemplate, "ToolsItemToolbarTemplate", container); }
                else if (item is CMToolbarVibrateItem) {
                    return GetTemplate(ref VibrateItemToolbarTemplate, "VibrateItemToolbarTemplate", container); }
                else if (item is CMToolbarRelaxItem) {
                    return GetTemplate(ref RelaxItemToolbarTemplate, "RelaxItemToolbarTemplate", container); }
            }
            return base.SelectTemplate(item, container);
        }
    }
}
