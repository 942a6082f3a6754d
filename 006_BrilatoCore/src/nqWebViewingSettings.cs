/*
 * Web viewing settings collection; all behavior comes from the generic base.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using AuxiliaryFunctions;


namespace Brilato.Core
{
  public class nqWebViewingSettings : nqBaseInspectionSettings<nqWebViewingSetting>
  {

  }

}
