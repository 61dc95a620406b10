global using Syrinix.Engine;
global using Syrinix.Services;
global using Syrinix.Services.Anywhere;
global using Copilot;
