using System.Net.Http;
using System.Windows.Forms;

namespace Deskora;

internal enum LinkState { Starting, NotPaired, Working, QuickBooksClosed, ServerUnreachable, Unpaired, Stopped }
