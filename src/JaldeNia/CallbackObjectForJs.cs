using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;

namespace JaldeNia
{
	public partial class CallbackObjectForJs
	{
	}
}
