using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using PRIVIVIK.Cast;
using MBXR.Diagnostics;
using ZalreRio.Shell.Lifetime;
using ZalreRio.Shell.Diagnostics;
using ZalreRio.Shell.Cast;
using ZalreRio.Shell.Home;
using ZalreRio.Shell.Telemetry;

namespace ZalreRio.Shell;

public enum HubPage { Home, Dashboard, Diagnostics, Qr, Settings, Configure }
