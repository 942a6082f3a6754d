namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>
    /// Delegate declaration.
    /// </summary>
    /// <param name="client"></param>
    public delegate void WebNetCountersSupportChangetFromClientDlg(WebNetCountersSupport client);
}
