/*
 * Holds one row of a space-group list or tree: formatted inline text for display, a plain string,
 * a group ID and an optional list of child rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Ink;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Ioc;
using Prism.Events;
using AlreDor.View;
using AlreDor.Model;
using MelteVan;
using CMUtils;
using VelriRia;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;

namespace AlreDor.ViewModel
{
    public class VMSpacegroupRow : INotifyPropertyChanged
    {
        public IEnumerable<Inline> Display { get; set; }
        private void OnDisplayChanged()
        {

        }
        public string DisplayString { get; set; }
        public int SpacegroupID;
        public List<VMSpacegroupRow> Children { get; set; }

        /// <summary>
        /// A new row carries the placeholder text "??", ID -1 and a null child list until a caller
        /// fills them in.
        /// </summary>
        public VMSpacegroupRow()
        {
            DisplayString = "??";
            SpacegroupID = -1;
            Children = null;
        }

        #region NOTIFY_PROPERTY_CHANGED
        /// <summary>
        /// The field: target puts the attribute on the event's backing field, so serialization
        /// skips the subscribers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
