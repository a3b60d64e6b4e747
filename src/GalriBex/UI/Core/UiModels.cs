/*
 * Defines the in-memory tree of UI elements and the screen that holds them. Each concrete element
 * reports a UiElementKind through Kind; UiPanel and UiRectangle report SharpRect while Sharp is
 * set, so their kind is decided at read time. Elements nest through Children, and a UiScreen holds
 * three separate top-level lists along with page, workspace, title, design size and feedback text.
 * Field initializers supply the defaults (theme colors, alphas, font sizes) for anything a builder
 * leaves unset.
 */
using System;
using System.Collections.Generic;

namespace GalriBex.UI.Core
{
    public abstract class UiElement
    {
        public string Id = "";
        public UiVector2 Position;
        public UiVector2 Size;
        public float Rotation;
        public bool Visible = true;

        public abstract UiElementKind Kind { get; }
        /// <summary>
        /// Bounds is rebuilt from Position and Size on each read and cannot be assigned.
        /// </summary>
        public UiRect Bounds => new UiRect(Position, Size);

        public List<UiElement> Children = new List<UiElement>();

        /// <summary>
        /// Ignores null and returns the parent, so panel.Add(a).Add(b) puts both a and b under
        /// panel.
        /// </summary>
        public UiElement Add(UiElement child)
        {
            if (child != null) Children.Add(child);
            return this;
        }
    }

    public sealed class UiPanel : UiElement
    {
        /// <summary>
        /// A sharp panel and a sharp rectangle both report SharpRect, so Kind alone does not
        /// separate them.
        /// </summary>
        public override UiElementKind Kind => Sharp ? UiElementKind.SharpRect : UiElementKind.Panel;
        public UiColor Color = UiTheme.Coffee;
        public float Alpha = 1f;
        public bool Sharp;
        public bool Outlined;
    }

    public sealed class UiRectangle : UiElement
    {
        public override UiElementKind Kind => Sharp ? UiElementKind.SharpRect : UiElementKind.Rect;
        public UiColor Color = UiTheme.OutlineGray;
        public float Alpha = 1f;
        public bool Sharp;
    }

    public sealed class UiDivider : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Divider;
        public UiColor Color = UiTheme.OutlineGray;
        /// <summary>
        /// Dividers default to 0.62 alpha, fainter than the other shapes, which default to 1.
        /// </summary>
        public float Alpha = 0.62f;
    }

    public sealed class UiText : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Text;
        public string Text = "";
        public float FontSize = 14f;
        public UiAlignment Alignment = UiAlignment.Center;
        public UiColor Color = UiTheme.TextWhite;
        public bool RichText = true;
        public bool Dynamic;
    }

    public sealed class UiButton : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Button;
        public string Text = "";
        public float FontSize = 14f;
        public UiAlignment Alignment = UiAlignment.Center;
        public UiColor TextColor = UiTheme.TextWhite;
        public UiColor Tint = UiTheme.ButtonBrown;
        public float TintAlpha = 0.72f;
        public bool Outlined = true;
        public bool Enabled = true;
        public bool Transparent;
        public UiAction Action = UiAction.None;
    }

    public sealed class UiIconElement : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Icon;
        public UiIcon Icon;
        public UiColor Color = UiTheme.Orange;
        public float Alpha = 1f;
    }

    public sealed class UiProgressBar : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Progress;
        /// <summary>
        /// The value is stored as given; this class does not clamp it.
        /// </summary>
        public float Value01;
        public UiColor FillColor = UiTheme.HealthGood;
        /// <summary>
        /// The track color is opaque black, and its transparency comes from TrackAlpha (0.40),
        /// which is kept separately.
        /// </summary>
        public UiColor TrackColor = new UiColor(0f, 0f, 0f, 1f);
        public float TrackAlpha = 0.40f;
    }

    public sealed class UiToggle : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Toggle;
        public string Text = "";
        public bool On;
        public float FontSize = 13f;
        public UiAction Action = UiAction.None;
    }

    public sealed class UiFlagChip : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Flag;
        public string FlagCode = "";
        public string Tag = "";
        public UiColor Color = UiTheme.OutlineGray;
    }

    public sealed class UiGroup : UiElement
    {
        public override UiElementKind Kind => UiElementKind.Group;
    }

    public sealed class UiScreen
    {
        public UiPageId Page;
        public UiWorkspace Workspace;
        public string Title = "";
        public bool PreviewOnly;
        /// <summary>
        /// The default design size is 620 by 780 units.
        /// </summary>
        public float DesignWidth = 620f;
        public float DesignHeight = 780f;
        public List<UiElement> Elements = new List<UiElement>();
        public List<UiElement> Chrome = new List<UiElement>();
        public List<UiElement> Overlays = new List<UiElement>();
        public string Feedback = "";
    }
}
