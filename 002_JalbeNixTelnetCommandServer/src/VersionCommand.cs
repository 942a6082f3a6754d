namespace JalbeNix.TelnetCommandServer
{
  using System;
  using System.Text;
  using System.Reflection;
  using TubeContracts.Infrastructure;
  public class VersionCommand : Command
  {
    const string indent = "  ";


    public VersionCommand() : base("version")
    {
    }

    public static string GetVersionInfo()
    {
      Assembly asm = Assembly.GetEntryAssembly();

      StringBuilder versionInfo = new StringBuilder();

      versionInfo.AppendLine("Company: " + asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company);
      versionInfo.AppendLine("Product: " + asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product);
      versionInfo.AppendLine("Copyright: " + asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright);

      // informational version contains <version>+<hash>
      string[] infoVersion = (asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "+").Split('+');
      // Example: "1.4.0+ab12" gives Version 1.4.0 and Hash ab12. With no attribute, the "+"
      // fallback splits into two empty parts, so Version is blank and Hash is skipped.
      versionInfo.AppendLine("Version: " + infoVersion[0]);

      var buildInfo = asm.GetCustomAttribute<BuildInfoAttribute>();

      // DateTime.MinValue counts as having no build date.
      if(buildInfo!=null && buildInfo.DateTime != DateTime.MinValue) 
      {
        versionInfo.AppendLine("BuildDate: " + buildInfo.DateTime.ToString());
      }
      if(infoVersion.Length > 1 && !string.IsNullOrWhiteSpace(infoVersion[1]))
      {
        versionInfo.AppendLine("Hash: " + infoVersion[1]);
      }

      // The configuration attribute's text is printed under the label Branch.
      string branch = asm.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;
      if(!string.IsNullOrWhiteSpace(branch))
      {
        versionInfo.AppendLine("Branch: " + branch);
      }

      if(buildInfo!=null)
      {
        if (!string.IsNullOrWhiteSpace(buildInfo.BuildJob))
        {
          versionInfo.AppendLine("BuildJob: " + buildInfo.BuildJob);
        }
        if (!string.IsNullOrWhiteSpace(buildInfo.BuildNumber))
        {
          versionInfo.AppendLine("BuildNumber: " + buildInfo.BuildNumber);
        }
        if (!string.IsNullOrWhiteSpace(buildInfo.BuildUrl))
        {
          versionInfo.AppendLine("BuildUrl: " + buildInfo.BuildUrl);
        }
      }

      // The report keeps its trailing line break; the registry trims it when it joins the replies.
      return versionInfo.ToString();
    }

    public override string Execute(ICommandClient cli, string command, string args)
    {
      return GetVersionInfo();
    }

    public override string GetHelp()
    {
      return "prints the version information";
    }
  }
}
