using Microsoft.AspNetCore.Components;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

public partial class Home : LiveComponent
{
}
