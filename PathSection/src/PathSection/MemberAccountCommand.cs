/*
 * Rhino commands "JLSQ" and "LPSWAccount" open the modal account dialog over Rhino's main window
 * when run interactively, and otherwise print the status text. EnsureSignedIn lets other commands
 * require a stored login first.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using System.Net.Http;
using System.Security.Cryptography;
using CadCore.Contracts;
using System.Windows.Forms;

namespace PathSection;
/// <summary>Opens the JLSQ account dialog.</summary>
public sealed class MemberAccountCommand : Rhino.Commands.Command
{
    public override string EnglishName => "JLSQ";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (mode != RunMode.Interactive)
        {
            Rhino.RhinoApp.WriteLine(MemberAccountClient.Status());
            return Result.Success;
        }
        ShowAccount();
        return Result.Success;
    }

    /// <summary>
    /// Shows the dialog only when interactive and no session is stored, then checks again because
    /// the user may have logged in. Errors reading the record, such as an oversized or invalid
    /// file, are printed and return false.
    /// </summary>
    internal static bool EnsureSignedIn(bool interactive)
    {
        try
        {
            if (!MemberAccountClient.HasSession && interactive) ShowAccount();
            if (!MemberAccountClient.HasSession) Rhino.RhinoApp.WriteLine("请先使用 JLSQ 登录账号。");
            return MemberAccountClient.HasSession;
        }
        catch (Exception error)
        {
            Rhino.RhinoApp.WriteLine("账号读取失败：{0}", error.Message);
            return false;
        }
    }

    internal static void ShowAccount()
    {
        using var form = new MemberAccountForm();
        form.ShowDialog(new OwnerWindow());
    }

    /// <summary>
    /// Wraps Rhino's main window handle so the dialog is owned by, and modal over, Rhino.
    /// </summary>
    private sealed class OwnerWindow : IWin32Window
    {
        public IntPtr Handle => Rhino.RhinoApp.MainWindowHandle();
    }
}

/// <summary>Keeps the earlier command name usable.</summary>
public sealed class LegacyMemberAccountCommand : Rhino.Commands.Command
{
    public override string EnglishName => "LPSWAccount";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (mode == RunMode.Interactive) MemberAccountCommand.ShowAccount();
        else Rhino.RhinoApp.WriteLine(MemberAccountClient.Status());
        return Result.Success;
    }
}
