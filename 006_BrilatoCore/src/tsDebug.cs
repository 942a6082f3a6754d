/*
 * Lets debugging code request emergency image saves or defect generation. Each request raises an
 * event that carries a count to its subscribers.
 */
namespace Brilato.Core
{
  public delegate void EmergencySaveImagesHandler(int count);
  public delegate void EmergencyGenerateDefectsHandler(int count);

  /// <summary>
  /// Class for tubeSpeed debugging support
  /// </summary>
  public class tsDebug
  {
    public event EmergencySaveImagesHandler EmergencySaveImages;
    public event EmergencyGenerateDefectsHandler EmergencyGenerateDefects;

    public void RaiseEmergencySaveImagesEvent(int count)
    {
      // With no subscribers, the null-conditional call does nothing.
      EmergencySaveImages?.Invoke(count);
    }

    public void RaiseEmergencyGenerateDefectsEvent(int count)
    {
      EmergencyGenerateDefects?.Invoke(count);
    }
  }
}
