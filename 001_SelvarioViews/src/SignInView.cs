/*
 * Shows the sign-in screen and signs the user in through App.Account. Each change to input, busy
 * state or error calls Invalidate so that Build runs again. The same email and password controls
 * are created once and placed in every rebuilt form through Keep. At 1024 pixels or wider the form
 * shares a three-column grid with a divider and a decorative brand panel; narrower windows show
 * the form alone.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using static Selvario.Core.Backend;
using Windows.System;

namespace Selvario.Views;

// Sign-in screen: an email and password form, with a brand panel beside it on
// wide windows. Sign-up and password reset open in the browser.
public sealed class SignInView : View
{
  /// <summary>
  /// Set for the length of one SignIn call. It stops a second attempt from starting and puts the
  /// button in its busy state with no glyph.
  /// </summary>
  bool busy;
  /// <summary>
  /// The message shown under the fields after a failed attempt; it is cleared when the next attempt
  /// starts.
  /// </summary>
  string? error;
  readonly TextBox email = Ui.Named(Fields.Box("you@company.com"), "Work email");
  readonly PasswordBox password = Ui.Named(Fields.Password(), "Password");

  public SignInView()
  {
    // Return moves from the email to the password and from the password signs in.
    email.KeyDown += (_, e) =>
    { if (e.Key == VirtualKey.Enter) password.Focus(FocusState.Keyboard); };
    // Enter starts SignIn without awaiting it. SignIn catches the failure itself and resets busy.
    password.KeyDown += (_, e) =>
    { if (e.Key == VirtualKey.Enter) _ = SignIn(); };
    // Rebuilt on each keystroke so the Sign in button follows whether both
    // fields are filled.
    email.TextChanged += (_, _) => Invalidate();
    password.PasswordChanged += (_, _) => Invalidate();
    Loaded += (_, _) => email.Focus(FocusState.Programmatic);
  }

  /// <summary>
  /// Uses the same 1024 threshold as Build, so the band and the wide layout change at the same
  /// width.
  /// </summary>
  protected override int Band(double width) => width >= 1024 ? 1 : 0;

  protected override UIElement Build()
  {
    bool wide = ActualWidth >= 1024;
    var form = Ui.VStack(0, Ui.Margin(Ui.H(Ui.HStack(10, new SelvarioMark(24),
        Ui.Spacing(Ui.Text("selvario", 16, T.Ink, Ui.Semibold), -0.6)), 48), 24, 0, 0, 0),
      Ui.Fill(Ui.Scroll(Ui.CenterV(Ui.CenterH(Ui.Pad(Ui.MaxW(Form(wide), 380), 24, 64))))));
    // Narrow windows get just the form on the page background, with no brand panel and no divider.
    if (!wide) return Ui.Box(form, T.Bg);

    // The form takes 1 star and the brand panel 1.1 stars, so the panel gets 1.1/2.1, about 52%,
    // of the width left after the divider.
    var grid = new Grid
    {
      Background = T.Bg,
      ColumnDefinitions =
      {
        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
        new ColumnDefinition { Width = GridLength.Auto },
        new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) },
      },
    };
    var divider = Ui.Line(true);
    var brand = BrandPanel();
    Grid.SetColumn(divider, 1);
    Grid.SetColumn(brand, 2);
    // No column is set on the form, so it stays in column 0.
    grid.Children.Add(form);
    grid.Children.Add(divider);
    grid.Children.Add(brand);
    return grid;
  }

  FrameworkElement Form(bool wide)
  {
    // The email is trimmed, so spaces alone leave Sign in disabled; the password is not trimmed,
    // so a single space counts.
    bool ready = email.Text.Trim().Length > 0 && password.Password.Length > 0;
    return Ui.VStack(32, Ui.VStack(8,
          // The brand panel carries the tagline on wide windows; narrow ones show it here.
          wide ? null : Ui.Margin(Ui.Runs(11.5, ("IDEA IN. ", T.Muted, Ui.Medium), ("RELEASE OUT.", T.Ink, Ui.Medium)), 0, 0, 0, 16),
          Ui.Spacing(Ui.Text("Welcome back", 30, T.Ink, Ui.Semibold), -0.9),
          Ui.Text("Pick up where your team left off.", 14.5, T.Text2)),
        Ui.VStack(16,
          Ui.VStack(6, Ui.Text("Work email", 13, T.Ink, Ui.Medium), Keep(email)),
          Ui.VStack(6,
            Ui.HStack(0, Ui.Text("Password", 13, T.Ink, Ui.Medium), Ui.Spacer(),
              Buttons.Link("Forgot password?", () => Open("login?mode=forgot"), 12.5, T.Muted)),
            Keep(password)),
          error == null ? null : Ui.Pad(Ui.Box(Ui.Text(error, 13, T.Ink, wrap: true),
            T.Faded(T.Red, 0.1), 6, T.Faded(T.Red, 0.3)), 12, 8),
          Ui.Margin(Ui.H(Buttons.Lime("Sign in", () => SignIn(), glyph: busy ? null : "\uE72A",
            enabled: ready, busy: busy), 44), 0, 4, 0, 0)),
        Ui.HStack(4, Ui.Text("New to Selvario?", 13.5, T.Text2),
          Underlined("Create an account", () => Open("login?mode=signup"))));
  }

  // A link drawn as its text over a brand-coloured underline.
  static FrameworkElement Underlined(string text, Action click)
    => new Press(Ui.VStack(2, Ui.Text(text, 13.5, T.Ink, Ui.Medium),
        Ui.H(Ui.Box(null, T.Brand), 2)), click);

  /// <summary>
  /// Opens Site.Url(path) with the system handler for that URI. For example, "login?mode=signup" is
  /// opened for Create an account.
  /// </summary>
  static void Open(string path) => Windows.System.Launcher.LaunchUriAsync(Site.Url(path));

  async Task SignIn()
  {
    // Repeats the ready test from Form, because Enter in the password box reaches this point even
    // while the button is disabled.
    if (busy || email.Text.Trim().Length == 0 || password.Password.Length == 0) return;
    busy = true;
    error = null;
    // Rebuilds before the await so the busy button shows, and any old error is gone, while the
    // request runs.
    Invalidate();
    // Passes the email untrimmed, unlike the checks above.
    try { await App.Account.SignIn(email.Text, password.Password); }
    catch (Exception ex)
    {
      // A message containing "Invalid login" is replaced with plainer wording; any other message
      // is shown as it is.
      error = ex.Message.Contains("Invalid login") ? "That email and password don't match." : ex.Message;
    }
    // Runs after both success and failure, so busy is always cleared when the call ends.
    busy = false;
    Invalidate();
  }

  static FrameworkElement BrandPanel()
  {
    var steps = new[]
    {
      ("Plan", "Brief, PRD, UX, prototypes and architecture, drafted for the person who signs them"),
      ("Build", "Selvario builds the story, or your own AI tools do. Every push moves it on"),
      ("Verify", "Code checked against what was agreed. QA decides"),
      ("Release", "Sprints, velocity and a forecast that moves when scope does"),
    };
    // After the opening rule, each step adds one Auto row for itself and one for the rule beneath
    // it, so the four steps add eight rows.
    var rows = Ui.VStack(0, Ui.Line(false));
    foreach (var (i, s) in steps.Index())
    {
      var row = new Grid
      {
        ColumnSpacing = 12,
        Padding = new Thickness(0, 14, 0, 14),
        ColumnDefinitions =
        {
          new ColumnDefinition { Width = new GridLength(32) },
          new ColumnDefinition { Width = new GridLength(88) },
          new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
        },
      };
      // The zero-padded index in the first column: step 0 shows as 01 and step 3 as 04.
      var n = Ui.Margin(Ui.Text($"0{i + 1}", 11, T.Muted, font: T.Mono), 0, 3, 0, 0);
      var name = Ui.Text(s.Item1, 15, T.Ink, Ui.Semibold);
      var copy = Ui.Margin(Ui.Text(s.Item2, 13.5, T.Text2, wrap: true), 0, 1, 0, 0);
      Grid.SetColumn(name, 1);
      Grid.SetColumn(copy, 2);
      row.Children.Add(n);
      row.Children.Add(name);
      row.Children.Add(copy);
      rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      Grid.SetRow(row, rows.RowDefinitions.Count - 1);
      rows.Children.Add(row);
      var last = Ui.Line(false);
      rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      Grid.SetRow(last, rows.RowDefinitions.Count - 1);
      rows.Children.Add(last);
    }

    var content = Ui.VStack(40, Ui.Spacing(Ui.Text("IDEA TO RELEASE, IN ONE LOOP", 12, T.Muted, font: T.Mono), 0.85),
      Ui.Spacer(), Ui.VStack(32,
        Headline(64),
        Ui.Left(Ui.MaxW(rows, 540)),
        Ui.Left(Ui.MaxW(Ui.LineHeight(Ui.Text(
          "One source of truth for your team, your client and every agent. " +
          "Works with Jira, Confluence, GitHub, GitLab, Azure DevOps, Figma, Linear, Notion and Sentry.",
          12, T.Muted, wrap: true, font: T.Mono), 20), 540))));
    content.Margin = new Thickness(56);
    // Layers from back to front are the side-coloured fill, the 48-pixel grid, the glow and then
    // the content; clipping keeps the glow's overflow inside the panel.
    return Ui.Clipped(Ui.ZStack(new Border { Background = T.Side }, new GridLines(48), Glow(), content));
  }

  // A soft brand-coloured disc off the top right corner.
  static FrameworkElement Glow()
  {
    var orb = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 660, Height = 660 };
    orb.Fill = new Microsoft.UI.Xaml.Media.RadialGradientBrush
    {
      GradientStops =
      {
        new GradientStop { Color = T.Faded(T.Brand, 0.28).Color, Offset = 0 },
        new GradientStop { Color = T.Faded(T.Brand, 0.1).Color, Offset = 0.5 },
        new GradientStop { Color = T.Faded(T.Brand, 0).Color, Offset = 1 },
      },
    };
    orb.HorizontalAlignment = HorizontalAlignment.Right;
    orb.VerticalAlignment = VerticalAlignment.Top;
    // The negative margins push the 660-pixel disc 260 past the top and right edges, so at most
    // 400 by 400 of it falls inside the clipped panel.
    orb.Margin = new Thickness(0, -260, -260, 0);
    orb.IsHitTestVisible = false;
    return orb;
  }

  // Display heading: a serif "Idea in." over a slanted brand bar holding an
  // italic "Release out."
  public static FrameworkElement Headline(double size)
  {
    var dark = Ui.Text("Idea in.", size, T.Ink, font: T.Serif);
    // CharacterSpacing is in thousandths of an em, so -30 tightens each letter gap by 0.03 em.
    dark.CharacterSpacing = -30;
    var light = Ui.Text("Release out.", size, T.OnBrand, font: T.SerifItalic);
    light.CharacterSpacing = -30;
    // The corner radius scales with size; size 64 gives 7.68.
    var bar = Ui.Left(Ui.Pad(Ui.Box(light, T.Brand, size * 0.12), 8, 0));
    // The skew slants the bar and its text by 6 degrees.
    bar.RenderTransform = new Microsoft.UI.Xaml.Media.SkewTransform { AngleX = -6 };
    // At size 64 the bar is shifted 3.84 to the right and pulled up 12.8 so it overlaps the line
    // above.
    bar.Margin = new Thickness(size * 0.06, -size * 0.2, 0, 0);
    return Ui.VStack(0, dark, bar);
  }
}
