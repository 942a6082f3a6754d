/*
 * Holds the distance-measurement configuration: a template zone and the list of configured zones
 * with their reticles. The class is marked for database storage under the Measurement settings
 * type. New zones copy selected values from the template, Rotate mirrors every reticle position
 * through the image centre, and Clone copies the template and each zone through their own Clone
 * methods.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection.Features.Measurement;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core.DistanceMonitoring
{
    [JalbeNix.ServiceRegistry.StoreInAttribute(TubeContracts.IO.StoreIn.Database)]
    public class MeasurementSettings : NotifyPropertyChanged, ISettings
    {
        public MeasurementData DefaultZone { get; set; } = new MeasurementData();

        public List<MeasurementData> MeasurementZones { get; set; } = new List<MeasurementData>();
        /// <summary>
        /// Rotates reticle locations by 180 degrees inside an image of the given size, so (x, y)
        /// becomes (width - x, height - y). With width 100 and height 50, a reticle at (10, 20)
        /// moves to (90, 30). Applying it twice restores the original positions, and DefaultZone is
        /// left untouched.
        /// </summary>
        public void Rotate(int height, int width)
        {
            if (MeasurementZones == null) { return; }
            foreach (var zone in MeasurementZones!)
            {
                foreach (var reticle in zone.Reticles)
                {
                    reticle.Location = new Point(width - reticle.Location.X, height - reticle.Location.Y);
                }
            }
        }

        public bool HasZones => MeasurementZones != null && MeasurementZones.Count > 0;

        /// <summary>
        /// Use this to generate a new zone. This way, the new zone can mostly use default values defined in default zone.
        /// Only the number of reticles will be different, based on the number of reticles passed to this function
        /// </summary>
        public MeasurementData NewZoneFromDefault(int numberOfPartners)
        {
            var defaultData = DefaultZone;
            // Copies only the evaluation, tolerance, orientation, processing-method and
            // icon-registration values from the default zone. The reticles are fresh,
            // default-constructed objects, and a count of zero or less gives an empty list.
            MeasurementData newZone = new() 
            {
                Reticles = new List<ReticleData>(),
                EvaluationMode = defaultData.EvaluationMode,
                NegativeToleranceInMillimeter = defaultData.NegativeToleranceInMillimeter,
                PositiveToleranceInMillimeter = defaultData.PositiveToleranceInMillimeter,
                Orientation = defaultData.Orientation,
                ProcessingMethod = defaultData.ProcessingMethod,
                IconBasedMinimumRegistrationQualityPercentage = defaultData.IconBasedMinimumRegistrationQualityPercentage,
                IconBasedRegistrationHorizontalSearchSizeInMillimeter = defaultData.IconBasedRegistrationHorizontalSearchSizeInMillimeter,
                IconBasedRegistrationVerticalSearchSizeInMillimeter = defaultData.IconBasedRegistrationVerticalSearchSizeInMillimeter
            };
            for (int i = 0; i < numberOfPartners; i++)
            {
                var newReticleData = new ReticleData();
                newZone.Reticles.Add(newReticleData);
            }
            return newZone;
        }

        public List<MeasurementData> GetCopyOfZoneData()
        {
            // Returns copies made by MeasurementData.Clone, so callers can edit them without
            // touching the stored zones. A null list yields an empty list.
            if(MeasurementZones == null) { return new List<MeasurementData>(); }
            List<MeasurementData> clone = new List<MeasurementData>();
            MeasurementZones.ForEach(z => {
                clone.Add(z.Clone());
            });
            return clone;
        }

        public object Clone()
        {
            // If DefaultZone is null, the clone's DefaultZone is null too.
            var clone = new MeasurementSettings()
            {
                DefaultZone = DefaultZone?.Clone(),
                MeasurementZones = GetCopyOfZoneData()
            };
            return clone;
        }

        public IEnumerable<SettingsType> Types
        {
            // A new array is created on every read.
            get => new[] { SettingsType.Measurement };
        }
    }
    
}
