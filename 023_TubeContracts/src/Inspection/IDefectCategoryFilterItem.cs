/*
 * One filter entry per DefectCategory with a settable enabled flag and WPF colour; it is also
 * loggable, readable and cloneable.
 */
using System;
using System.ComponentModel;
using TubeContracts.Enums.Inspection;
using TubeContracts.Infrastructure;

namespace TubeContracts.Inspection;

public interface IDefectCategoryFilterItem : INotifyPropertyChanged, ILogable, IHumanReadable, ICloneable
{
    DefectCategory DefectCategory { get; }
    bool Enabled { get; set; }
    System.Windows.Media.Color Color { get; set; }
}
