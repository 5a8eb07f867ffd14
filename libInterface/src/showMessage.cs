/*
 * Maps error codes to the title and text of a message box: getCodeMapping searches ErrorMessages
 * in order and falls back to the UnknownError mapping, and Error shows the chosen mapping as an
 * error box with an OK button.
 */
using System.Windows.Forms;

namespace libInterface
{
  public class CodeMapping
  {
    private Codes Code;
    private string TextMap;
    private string TitleMap;
    public Codes MappingCode
    {
      get { return Code; }
    }
    public string MappingTitle
    {
      get { return TitleMap; }
    }
    public string MappingText
    {
      get { return TextMap; }
    }
    public CodeMapping(Codes code, string mapTitle, string mapText)
    {
      Code = code;
      TitleMap = mapTitle;
      TextMap = mapText;
    }
  }
  public static class showMessage
  {
    /// <summary>
    /// The first entry with a matching code wins; codes not listed here fall back to Unknown.
    /// </summary>
    public static CodeMapping[] ErrorMessages = new CodeMapping[] {
      new CodeMapping(Codes.ReaderNotConnected,"ReaderNotConnected","ReaderError"),
    };
    static CodeMapping Unknown = new CodeMapping(Codes.UnknownError, "UnknownError", "Error");
    static CodeMapping getCodeMapping(Codes Error)
    {
      foreach (CodeMapping c in ErrorMessages)
      {
        if (c.MappingCode == Error)
        {
          return c;
        }
      }
      return Unknown;
    }
    public static void Error(Codes Error)
    {
      CodeMapping message = getCodeMapping(Error);
      MessageBox.Show(message.MappingText, message.MappingTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }
}
