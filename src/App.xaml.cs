using System.Windows;
using System.Net.Http;
using System.Security.Cryptography;

namespace torlaro;

public partial class App
{
}
