/*
 * Carries a screen's request to the brain and the brain's answer back as plain mutable objects. A
 * screen starts an action with Navigate or Of and then chains With, WithNumber, WithText, WithFlag
 * or Confirm. Each of those writes one field on the same instance and returns it, so a whole chain
 * builds a single object. Results come from five factories, each of which sets Handled, Success
 * and the navigation or confirmation flags together as a matching set.
 */
namespace GalriBex.UI.Core;

using System.Globalization;

/// <summary>
/// A semantic UI action emitted by a screen and routed by the brain.
/// </summary>
public sealed class UiAction
{
  public UiActionId Id;
  public UiPageId Page;
  public UiTeam Team;
  public int Number;
  public string Text = "";
  public string PlayerId = "";
  public bool Flag;
  public string ConfirmKey = "";
  /// <summary>
  /// Shared instance with every field at its default. The builder methods change their receiver and
  /// return it, so chaining them on this object would change it for every holder.
  /// </summary>
  public static readonly UiAction None = new UiAction();
  public static UiAction Navigate(UiPageId page)
  {
    return new UiAction { Id = UiActionId.Navigate, Page = page };
  }

  public static UiAction Of(UiActionId id)
  {
    return new UiAction { Id = id };
  }

  public UiAction With(UiPageId page)
  {
    Page = page;
    return this;
  }

  public UiAction With(UiTeam team)
  {
    Team = team;
    return this;
  }

  public UiAction WithNumber(int number)
  {
    Number = number;
    return this;
  }

  public UiAction WithText(string text)
  {
    // Null becomes empty, so the string fields stay non-null after any builder call.
    Text = text ?? "";
    return this;
  }

  public UiAction WithFlag(bool flag)
  {
    Flag = flag;
    return this;
  }

  public UiAction Confirm(string key)
  {
    ConfirmKey = key ?? "";
    return this;
  }

  public bool IsNone
  {
    get { return Id == UiActionId.None; }
  }

  public override string ToString()
  {
    // PlayerId, Flag and ConfirmKey are left out of this text, so two actions that differ only in
    // those fields print the same.
    return string.Format(CultureInfo.InvariantCulture, "{0}(page={1}, team={2}, n={3}, text={4})", Id, Page, Team, Number, Text);
  }
}

/// <summary>
/// Result returned after the brain attempts to handle a UI action.
/// </summary>
public sealed class UiActionResult
{
  public bool Handled;
  public bool Success;
  public string Message = "";
  public bool Navigated;
  public UiPageId NavigatedTo;
  public bool AwaitingConfirmation;
  public static UiActionResult Ok(string message = "")
  {
    return new UiActionResult { Handled = true, Success = true, Message = message ?? "" };
  }

  public static UiActionResult Failed(string message)
  {
    return new UiActionResult { Handled = true, Success = false, Message = message ?? "" };
  }

  public static UiActionResult Unhandled(string message = "")
  {
    return new UiActionResult { Handled = false, Success = false, Message = message ?? "" };
  }

  /// <summary>
  /// NavigatedTo carries meaning only when Navigated is true, and only this factory sets Navigated.
  /// </summary>
  public static UiActionResult Route(UiPageId page, string message = "")
  {
    return new UiActionResult
    {
      Handled = true,
      Success = true,
      Navigated = true,
      NavigatedTo = page,
      Message = message ?? ""
    };
  }

  /// <summary>
  /// Counts as handled and successful. AwaitingConfirmation is set only here, which lets the caller
  /// tell an armed first press from a completed action.
  /// </summary>
  public static UiActionResult Arm(string message)
  {
    return new UiActionResult
    {
      Handled = true,
      Success = true,
      AwaitingConfirmation = true,
      Message = message ?? ""
    };
  }
}
