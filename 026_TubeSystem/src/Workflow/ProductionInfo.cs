using System;
using System.Linq;
using TubeContracts.Enums.QLink;
using TubeContracts.Pattern;

namespace TubeSystem.Workflow
{
    /// <summary>
    /// Provides information about the current production run
    /// </summary>
    public class ProductionInfo : NotifyPropertyChanged
    {
        //
        // Fields
        // (these are the defaults of the interface for the very start of the application)
        //
        private string _operator = string.Empty;
        /// <summary>
        /// These defaults are what bindings show before any production data arrives, so they are
        /// empty strings rather than null.
        /// </summary>
        private string articleID = string.Empty;
        private int rollNumer = default;
        private string machineSerialNumber = string.Empty;
        private ProductionStateID m_ProductionState = ProductionStateID.Unknown;
        private string m_RollID = string.Empty;
        private string m_UniqueRollID = string.Empty;
        //
        // Properties
        //

        /// <summary>
        /// Gets or sets the current operator
        /// </summary>
        public string Operator
        {
            get
            {
                return _operator;
            }
            set
            {
                // Assigning the same value raises no change notification, which keeps bound views
                // from refreshing needlessly.
                if (value != _operator)
                {
                    _operator = value;
                    base.NotifyPropertyChange("Operator");
                }
            }
        }

        /// <summary>
        /// Gets or sets the ID of the article currently being processed
        /// </summary>
        public string ArticleID
        {
            get
            {
                return articleID;
            }
            set
            {
                if (value != articleID)
                {
                    articleID = value;
                    base.NotifyPropertyChange("ArticleID");
                }
            }
        }
        /// <summary>
        /// Gets or sets the number of the current roll in the sequence of rolls from
        /// the given article
        /// </summary>
        public int RollNumber
        {
            get
            {
                return rollNumer;
            }
            set
            {
                if (value != rollNumer)
                {
                    rollNumer = value;
                    base.NotifyPropertyChange("RollNumber");
                }
            }
        }
        /// <summary>
        /// Gets or sets the serial number of the current machine
        /// </summary>
        public string MachineSerialNumber
        {
            get
            {
                return machineSerialNumber;
            }
            set
            {
                if (value != machineSerialNumber)
                {
                    machineSerialNumber = value;
                    base.NotifyPropertyChange("MachineSerialNumber");
                }
            }
        }
        public ProductionStateID ProductionState
        {
            // The doubled semicolon is an empty statement and has no effect.
            get { return m_ProductionState; ; }
            set
            {
                if (m_ProductionState != value)
                {
                    m_ProductionState = value;
                    NotifyPropertyChange("ProductionState");
                    // IsTubeScanInProduction is computed from ProductionState and has no setter,
                    // so its change notice has to be raised here or bound views would keep a stale
                    // value.
                    NotifyPropertyChange(nameof(IsTubeScanInProduction));
                }
            }
        }

        public bool IsTubeScanInProduction
        {
            // True only for TubeScanInProduction; every other state, Unknown included, gives
            // false.
            get => m_ProductionState == ProductionStateID.TubeScanInProduction;
        }
        public string RollID
        {
            get { return m_RollID; }
            set
            {
                if (m_RollID != value)
                {
                    m_RollID = value;
                    NotifyPropertyChange("RollID");
                }
            }
        }
        public string UniqueRollID
        {
            get { return m_UniqueRollID; }
            set
            {
                if (m_UniqueRollID != value)
                {
                    m_UniqueRollID = value;
                    NotifyPropertyChange("UniqueRollID");
                }
            }
        }
        public override string ToString()
        {
            // RollID, UniqueRollID and ProductionState are not part of this text, only the
            // operator, article, roll number, machine and the tube scan flag.
            return String.Format("Operator: {0}, ArticleID: {1}, RollNumber: {2}, MachineSerialNumber: {3}, IsTubeScanInProduction: {4}", Operator, ArticleID, RollNumber, MachineSerialNumber, IsTubeScanInProduction);
        }
    }
}
