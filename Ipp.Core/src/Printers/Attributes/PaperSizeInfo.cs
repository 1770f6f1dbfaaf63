/*
 * Pairs a media name with a width and height; PaperSizes keeps one per PageSize.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class PaperSizeInfo
  {
    public PaperSizeInfo(string name, int xSize, int ySize)
    {
      Name = name;
      XSize = xSize;
      YSize = ySize;
    }

    public string Name { get; set; }
    public int XSize { get; set; }
    public int YSize { get; set; }
  }
}
