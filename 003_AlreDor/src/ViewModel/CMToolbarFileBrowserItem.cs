/*
 * Sets up a two-state toolbar item that shows "Browser" in both states and aligns it left.
 */
using MelteVan;
using System.Windows;

namespace AlreDor.ViewModel {
    public class CMToolbarFileBrowserItem : CMToolbarTwoStatesItem {
        public CMToolbarFileBrowserItem() {
            Text                = "Browser";
            CheckedText         = "Browser";
            Alignment           = HorizontalAlignment.Left;
        }
    }
}
