using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings
{
  using TubeContracts.Configuration;
  using TubeContracts.IO;
  using TubeContracts.Pattern;

  /// <summary>Settings for PDF comparison and validation</summary>
  [StoreIn(StoreIn.PreferenceDirectory)]
  [ObsoleteFileName("Core_PDFValidation_PdfComparisonConfiguration.xml")]
  public class PdfComparisonSettings : NotifyPropertyChanged, ISettings, INotifyPropertyChanged, IPdfComparisonConfiguration
  {
    /// <summary>Gets or sets the barcode format.</summary>
    /// <value>The barcode format.</value>
    public string BarcodeFormat
    {
      get => m_BarcodeFormat;
      set
      {
        if (value != m_BarcodeFormat)
        {
          // CanLoadFromBarcode depends on this value, so it is read before the change and compared
          // afterwards. A change notification for it is raised only when the derived result
          // actually flips.
          bool isChanged = CanLoadFromBarcode;
          m_BarcodeFormat = value;
          NotifyPropertyChange(nameof(BarcodeFormat));
          if (isChanged != CanLoadFromBarcode)
            NotifyPropertyChange(nameof(CanLoadFromBarcode));
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether [barcode reader available].</summary>
    /// <value><see langword="true" /> if [barcode reader available]; otherwise, <see langword="false" />.</value>
    public bool BarcodeReaderAvailable
    {
      get => m_BarcodeReaderAvailable;
      set
      {
        if (value != m_BarcodeReaderAvailable)
        {
          m_BarcodeReaderAvailable = value;
          NotifyPropertyChange(nameof(BarcodeReaderAvailable));
        }
      }
    }
    /// <summary>Gets or sets the barcode sample.</summary>
    /// <value>The barcode sample.</value>
    public string BarcodeSample
    {
      get => m_BarcodeSample;
      set
      {
        if (value != m_BarcodeSample)
        {
          bool isChanged = CanLoadFromBarcode;
          m_BarcodeSample = value;
          NotifyPropertyChange(nameof(BarcodeSample));
          if (isChanged != CanLoadFromBarcode)
            NotifyPropertyChange(nameof(CanLoadFromBarcode));
        }
      }
    }

    /// <summary>Gets or sets the barcode substitution.</summary>
    /// <value>The barcode substitution.</value>
    public string BarcodeSubstitution
    {
      get => m_BarcodeSubstitution;
      set
      {
        if (value != m_BarcodeSubstitution)
        {
          bool isChanged = CanLoadFromBarcode;
          m_BarcodeSubstitution = value;
          NotifyPropertyChange(nameof(BarcodeSubstitution));
          if (isChanged != CanLoadFromBarcode)
            NotifyPropertyChange(nameof(CanLoadFromBarcode));
        }
      }
    }

    /// <summary>Gets a value indicating whether this instance can load from barcode.</summary>
    /// <value><see langword="true" /> if this instance can load from barcode; otherwise, <see langword="false" />.</value>
    public bool CanLoadFromBarcode
    {
      get
      {
        try
        {
          // Only true when the feature is switched on, the sample barcode maps through the pattern
          // to a non-blank name, and the PDF folder exists. Example with the defaults: "Sample"
          // matches ^(.*)$ and becomes "Sample.pdf".
          return LoadFromBarcode
             && !string.IsNullOrWhiteSpace(Regex.Replace(BarcodeSample, BarcodeFormat, BarcodeSubstitution))
             && Directory.Exists(PdfDirectory);
        }
        catch
        {
          // An invalid pattern or a null sample, pattern or substitution makes Regex.Replace
          // throw. Directory.Exists returns false rather than throwing for a bad path. Either way
          // the result is false, so bindings never see an exception.
          return false;
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether [confirmation required].</summary>
    /// <value><see langword="true" /> if [confirmation required]; otherwise, <see langword="false" />.</value>
    public bool ConfirmationRequired
    {
      get => m_ConfirmationRequired;
      set
      {
        if (value != m_ConfirmationRequired)
        {
          m_ConfirmationRequired = value;
          NotifyPropertyChange(nameof(ConfirmationRequired));
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether [inspection without comparison] is allowed.</summary>
    /// <value><see langword="true" /> if [inspection without comparison] is allowed; otherwise, <see langword="false" />.</value>
    public bool InspectionWithoutComparison
    {
      get => m_InspectionWithoutComparison;
      set
      {
        if (value != m_InspectionWithoutComparison)
        {
          m_InspectionWithoutComparison = value;
          NotifyPropertyChange(nameof(InspectionWithoutComparison));
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether [load from barcode].</summary>
    /// <value><see langword="true" /> if [load from barcode]; otherwise, <see langword="false" />.</value>
    public bool LoadFromBarcode
    {
      get => m_LoadFromBarcode;
      set
      {
        if (value != m_LoadFromBarcode)
        {
          bool isChanged = CanLoadFromBarcode;
          m_LoadFromBarcode = value;
          NotifyPropertyChange(nameof(LoadFromBarcode));
          if (isChanged != CanLoadFromBarcode)
            NotifyPropertyChange(nameof(CanLoadFromBarcode));
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether [multiple validations allowed].</summary>
    /// <value><see langword="true" /> if [multiple validations allowed]; otherwise, <see langword="false" />.</value>
    public bool MultipleValidationsAllowed
    {
      get => m_MultipleValidationsAllowed;
      set
      {
        if (value != m_MultipleValidationsAllowed)
        {
          m_MultipleValidationsAllowed = value;
          NotifyPropertyChange(nameof(MultipleValidationsAllowed));
        }
      }
    }
    /// <summary>Gets or sets a value indicating whether [open comparison automatically].</summary>
    /// <value><see langword="true" /> if [open comparison automatically]; otherwise, <see langword="false" />.</value>
    public bool OpenComparisonAutomatically
    {
      get => m_OpenComparisonAutomatically;
      set
      {
        if (value != m_OpenComparisonAutomatically)
        {
          m_OpenComparisonAutomatically = value;
          NotifyPropertyChange(nameof(OpenComparisonAutomatically));
        }
      }
    }

    /// <summary>Gets or sets the PDF directory.</summary>
    /// <value>The PDF directory.</value>
    public string PdfDirectory
    {
      get => m_PdfDirectory;
      set
      {
        if (value != m_PdfDirectory)
        {
          bool isChanged = CanLoadFromBarcode;
          m_PdfDirectory = value;
          NotifyPropertyChange(nameof(PdfDirectory));
          if (isChanged != CanLoadFromBarcode)
            NotifyPropertyChange(nameof(CanLoadFromBarcode));
        }
      }
    }

    /// <summary>Gets or sets the report directory.</summary>
    /// <value>The report directory.</value>
    public string ReportDirectory
    {
      get => m_ReportDirectory;
      set
      {
        if (value != m_ReportDirectory)
        {
          m_ReportDirectory = value;
          NotifyPropertyChange(nameof(ReportDirectory));
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether [show confirmation message].</summary>
    /// <value><see langword="true" /> if [show confirmation message]; otherwise, <see langword="false" />.</value>
    public bool ShowConfirmationMessage
    {
      get => m_ShowConfirmationMessage;
      set
      {
        if (value != m_ShowConfirmationMessage)
        {
          m_ShowConfirmationMessage = value;
          NotifyPropertyChange(nameof(ShowConfirmationMessage));
        }
      }
    }
    /// <summary>
    /// Gets the collection of setting types, which this settings contain.
    /// </summary>
    public IEnumerable<SettingsType> Types
    {
      get
      {
        // This class contributes exactly one settings type.
        yield return SettingsType.PdfComparison;
      }
    }

    /// <summary>
    /// With the default pattern, the whole barcode is captured as $1. The default substitution then
    /// appends ".pdf" to it.
    /// </summary>
    string m_BarcodeFormat = @"^(.*)$";
    bool m_BarcodeReaderAvailable;
    string m_BarcodeSample = @"Sample";
    string m_BarcodeSubstitution = @"$1.pdf";
    bool m_ConfirmationRequired;
    /// <summary>
    /// By default, inspection is allowed even before a comparison has been done.
    /// </summary>
    bool m_InspectionWithoutComparison = true;
    bool m_LoadFromBarcode;
    bool m_MultipleValidationsAllowed = true;
    bool m_OpenComparisonAutomatically = true;
    /// <summary>
    /// Empty until configured. Directory.Exists returns false for an empty path, so loading from a
    /// barcode stays unavailable until a real folder is set.
    /// </summary>
    string m_PdfDirectory = string.Empty;
    string m_ReportDirectory = string.Empty;
    bool m_ShowConfirmationMessage = true;
  }

  /// <summary>Extension methods for the PdfComparisonSettings type.</summary>
  public static class PdfComparisonConfigurationExtension
  {
    #region Services

    static Brilato.Licensing.ILicenseService s_licenseService
    {
      // Looked up on every access, unlike the validation service below. It is used without a null
      // check, so the licence service must be registered before these helpers run.
      get { return ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.License] as Brilato.Licensing.ILicenseService; }
    }

    #endregion Services
    /// <summary>
    /// Resolved once, when the class is first used. A service registered later is not seen, and a
    /// null value stays null.
    /// </summary>
    static readonly IReferenceValidationService m_ReferenceValidationService = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Pdfvalidation] as IReferenceValidationService;

    /// <summary>Indicates whether [is the pdf comparison enabled].</summary>
    /// <param name="me">The settings object.</param>
    /// <returns><see langword="true" /> if the pdf comparison is enabled in the settings; otherwise, <see langword="false" />.</returns>
    public static bool IsEnabled(this PdfComparisonSettings me)
    {
      // Depends only on the licence. The settings values are not consulted, and a null settings
      // object is accepted.
      return s_licenseService.IsLicenseFeatureEnabled(Brilato.Licensing.Licenses.PDF);
    }

    /// <summary>Indicates whether the start of a new inspection is allowed.</summary>
    /// <param name="me">The settings object.</param>
    /// <returns><see langword="true" /> if the start of a new inspection is allowed; otherwise, <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException">Raised when me is null.</exception>
    public static bool IsInspectionAllowed(this PdfComparisonSettings me)
    {
      if (me is null)
        throw new ArgumentNullException(nameof(me));

      // Without the PDF licence, comparison settings never block an inspection.
      if (!s_licenseService.IsLicenseFeatureEnabled(Brilato.Licensing.Licenses.PDF))
        return true;

      if (me.InspectionWithoutComparison)
        return true;

      // Reached only when the PDF feature is licensed and comparison is required. Inspection may
      // then start only after the reference has been compared against the PDF. A missing
      // validation service counts as not compared.
      return m_ReferenceValidationService?.ReferenceImageComparedAgainstPDF == true;
    }

    /// <summary>Indicates that the inspection window containing the comparison results should be displayed.</summary>
    /// <param name="me">The settings object.</param>
    /// <returns><see langword="true" /> if the inspection window containing the comparison results should be displayed; otherwise, <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException">Raised when me is null.</exception>
    public static bool ShowInspectionWindow(this PdfComparisonSettings me)
    {
      if (me is null)
        throw new ArgumentNullException(nameof(me));

      if (!s_licenseService.IsLicenseFeatureEnabled(Brilato.Licensing.Licenses.PDF))
        return false;

      // The window is not offered when no validation service is registered, or when the comparison
      // has already been done.
      if (m_ReferenceValidationService == null || m_ReferenceValidationService.ReferenceImageComparedAgainstPDF)
        return false;

      // Licensed, with the comparison still pending, the user's setting decides.
      return me.OpenComparisonAutomatically;
    }
  }
}
