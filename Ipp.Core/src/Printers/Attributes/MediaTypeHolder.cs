/*
 * Holds one media choice: a named size with width and height, four margins, a media type and a
 * media source. The values are either given one by one or taken from a PaperSizeInfo, and every
 * property stays settable after construction.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class MediaTypeHolder
  {
    /// <summary>
    /// Margin arguments come in bottom, left, top, right order, so positional callers must pass
    /// them in that sequence.
    /// </summary>
    public MediaTypeHolder(string mediaName, int mediaSizeX, int mediaSizeY, int botMargin, int leftMargin, int topMargin, int rightMargin, string mediaType, string mediaSource)
    {
      MediaName = mediaName;
      MediaSizeX = mediaSizeX;
      MediaSizeY = mediaSizeY;
      BotMargin = botMargin;
      LeftMargin = leftMargin;
      TopMargin = topMargin;
      RightMargin = rightMargin;
      MediaType = mediaType;
      MediaSource = mediaSource;
    }

    /// <summary>
    /// Copies Name, XSize and YSize out of paperInfo once, so later edits to that PaperSizeInfo
    /// don't reach this holder; a null paperInfo throws NullReferenceException.
    /// </summary>
    public MediaTypeHolder(PaperSizeInfo paperInfo, int botMargin, int leftMargin, int topMargin, int rightMargin, string mediaType, string mediaSource)
    {
      MediaName = paperInfo.Name;
      MediaSizeX = paperInfo.XSize;
      MediaSizeY = paperInfo.YSize;
      BotMargin = botMargin;
      LeftMargin = leftMargin;
      TopMargin = topMargin;
      RightMargin = rightMargin;
      MediaType = mediaType;
      MediaSource = mediaSource;
    }

    public string MediaName { get; set; }
    public int MediaSizeX { get; set; }
    public int MediaSizeY { get; set; }
    public int BotMargin { get; set; }

    public int LeftMargin { get; set; }
    public int TopMargin { get; set; }

    public int RightMargin { get; set; }

    public string MediaType { get; set; }
    public string MediaSource { get; set; }
  }
}
