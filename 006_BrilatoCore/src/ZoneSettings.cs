/*
 * Holds three lists of nqShape zones that are stored with the file settings, and raises a property
 * change whenever a list is replaced or emptied. The Set methods copy the given shapes into fresh
 * collections and hand them to the property setters. Those setters call AssignCollection and
 * notify only when it reports a change. The bulk methods then raise one change with an empty name
 * that covers all properties. Clone builds a separate object in which each shape has been copied.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{
    [StoreIn(StoreIn.File)]
    public class ZoneSettings : NotifyPropertyChanged, ISettings, IAssignableSetting, ICloneable
    {
        private ObservableCollection<nqShape> m_MatrixZones = new ObservableCollection<nqShape>();

        private ObservableCollection<nqShape> m_NoInspectionZones = new ObservableCollection<nqShape>();

        private ObservableCollection<nqShape> m_SecondaryZones = new ObservableCollection<nqShape>();

        public ObservableCollection<nqShape> MatrixZones
        {
            get
            {
                return m_MatrixZones;
            }
            set
            {
                // The name is raised only when AssignCollection reports a change, so an assignment
                // it treats as no change stays silent.
                if (this.AssignCollection(m_MatrixZones, value))
                {
                    NotifyPropertyChange("MatrixZones");
                }
            }
        }

        public ObservableCollection<nqShape> NoInspectionZones
        {
            get
            {
                return m_NoInspectionZones;
            }
            set
            {
                if (this.AssignCollection(m_NoInspectionZones, value))
                {
                    NotifyPropertyChange("NoInspectionZones");
                }
            }
        }

        public ObservableCollection<nqShape> SecondaryZones
        {
            get
            {
                return m_SecondaryZones;
            }
            set
            {
                if (this.AssignCollection(m_SecondaryZones, value))
                {
                    NotifyPropertyChange("SecondaryZones");
                }
            }
        }

        /// <summary>
        /// Names the one settings type this object answers to.
        /// </summary>
        public IEnumerable<SettingsType> Types
        {
            get
            {
                return Enumerable.Repeat(SettingsType.ZoneSettings, 1);
            }
        }

        /// <summary>
        /// The no-inspection, matrix and secondary zones are set in that order, and each may raise
        /// its own change. One empty-name change then tells listeners that every property may
        /// differ.
        /// </summary>
        public void SetZones(IEnumerable<nqShape> noInspection, IEnumerable<nqShape> matrix, IEnumerable<nqShape> secondary)
        {
            SetNoInspectionZones(noInspection);
            SetMatrixZones(matrix);
            SetSecondaryZones(secondary);
            NotifyPropertyChange(string.Empty);
        }

        public void SetSecondaryZones(IEnumerable<nqShape> value)
        {
            // A null argument is passed on as null instead of as an empty collection. Otherwise
            // the caller's shapes are copied into a new collection.
            SecondaryZones = ((value != null) ? new ObservableCollection<nqShape>(value) : null);
        }

        public void SetMatrixZones(IEnumerable<nqShape> value)
        {
            MatrixZones = ((value != null) ? new ObservableCollection<nqShape>(value) : null);
        }

        public void SetNoInspectionZones(IEnumerable<nqShape> value)
        {
            NoInspectionZones = ((value != null) ? new ObservableCollection<nqShape>(value) : null);
        }

        public void ClearMatrixAndSecondaryZones()
        {
            // The zone map processing is cleared first, before the collections, and the
            // no-inspection zones are kept. ClearZones below skips this step and empties all three
            // lists.
            tsProductionData.Instance.ZoneProcessing.ClearMatrixAndSecondaryFromZoneMap();
            ObservableCollection<nqShape> emptyZones = new ObservableCollection<nqShape>();
            SecondaryZones = emptyZones;
            MatrixZones = emptyZones;
            NotifyPropertyChange(string.Empty);
        }

        public void ClearZones()
        {
            ObservableCollection<nqShape> emptyZones = new ObservableCollection<nqShape>();
            SecondaryZones = emptyZones;
            MatrixZones = emptyZones;
            NoInspectionZones = emptyZones;
            NotifyPropertyChange(string.Empty);
        }

        /// <summary>
        /// After the shared AssignAs logic has copied from source, only a file-store assignment
        /// raises the blanket change.
        /// </summary>
        public void AssignAs(object source, StoreIn storeIn)
        {
            ISettingsExtensions.AssignAs(this, source, storeIn);
            switch (storeIn)
            {
                case StoreIn.File:
                    NotifyPropertyChange(string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Each shape passes through Copy into the new object's own collections, so the clone never
        /// shares a collection with this object.
        /// </summary>
        public object Clone()
        {
            ZoneSettings zoneSettings = new ZoneSettings();
            foreach (nqShape matrixZone in m_MatrixZones)
            {
                zoneSettings.MatrixZones.Add(matrixZone.Copy());
            }
            foreach (nqShape noInspectionZone in m_NoInspectionZones)
            {
                zoneSettings.NoInspectionZones.Add(noInspectionZone.Copy());
            }
            foreach (nqShape secondaryZone in m_SecondaryZones)
            {
                zoneSettings.SecondaryZones.Add(secondaryZone.Copy());
            }
            return zoneSettings;
        }
    }
}
