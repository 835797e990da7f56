namespace SharePoint.UsageMonitor
{
  public class ChartData
  {
    //these are the data members for the bar or line
    public string Name = string.Empty;
    public double Value = 0;
    public string Colour = string.Empty;
    public string HoverText = string.Empty;
    public int Alpha = 100;
    //determines whether the name of the bar or line should appear in the graph
    public bool ShowName = true;

    public string ToXml()
    {
      // Values are joined without escaping, so a single quote in Name or HoverText ends the
      // attribute early. The color attribute is left out when Colour is null or empty.
      string xml = "<set name='" + Name + "' value='" + Value + "' " +
        "hoverText='" + HoverText + "' alpha='" + Alpha + "' " +
        (string.IsNullOrEmpty(Colour) ? string.Empty : "color='" + Colour + "' ") +
        "showName='" + (ShowName ? "1" : "0") + "'" + " />";

      return xml;
    }
  }
}
