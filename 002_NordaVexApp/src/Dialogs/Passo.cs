using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Editing;

namespace NordaVex.App.Dialogs;

/// <summary>Um passo do tutorial de «O que é»: um título, a explicação e, quando cabe, o
/// comando a que ele se refere.</summary>
public sealed record Passo(string Titulo, string Texto, AppCommand? Comando = null);
