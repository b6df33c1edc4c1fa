/*
 * Title and path pair; the constructor starts both as empty strings, not null.
 */
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class QItem
{
    public string Title { get; set; }
    public string Path { get; set; }
    public QItem() { Title = ""; Path = ""; }
}
