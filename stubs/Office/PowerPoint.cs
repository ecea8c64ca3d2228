// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): a small in-memory
// presentation model with only the members that the add-in, its scripts and the stand-in host
// call. No COM, no rendering. Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application
    {
        /// <summary>
        /// This stub always gives 16.0, while PowerPoint reports the version that is installed.
        /// </summary>
        public string Version => "16.0";
        public Presentations Presentations { get; } = new Presentations();

        /// <summary>
        /// This stub gives the most recently added presentation. PowerPoint gives the one in the
        /// active window and raises a COM error when none is open.
        /// </summary>
        public Presentation ActivePresentation
        {
            get
            {
                if (Presentations.Count == 0)
                    throw new InvalidOperationException("No presentation is open.");
                return Presentations.Items.Last();
            }
        }
    }

    public class Presentations
    {
        internal readonly List<Presentation> Items = new List<Presentation>();
        public int Count => Items.Count;

        /// <summary>
        /// WithWindow is ignored here.
        /// </summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var presentation = new Presentation(this);
            Items.Add(presentation);
            return presentation;
        }
    }

    public class Presentation
    {
        private readonly Presentations owner;
        internal Presentation(Presentations owner) { this.owner = owner; }

        public Slides Slides { get; } = new Slides();
        public void Close() => owner.Items.Remove(this);
    }

    public class Slides
    {
        internal readonly List<Slide> Items = new List<Slide>();
        public int Count => Items.Count;

        /// <summary>1-based, as in PowerPoint.</summary>
        public Slide this[int index] => Items[index - 1];

        /// <summary>Takes a plain int, as PowerPoint's late binding does for script callers.</summary>
        public Slide Add(int Index, int Layout)
        {
            // The layout here only decides whether a title placeholder exists. PowerPoint creates
            // the layout's full set of placeholders, such as a title and a body for ppLayoutText.
            var slide = new Slide(this, Layout != (int)PpSlideLayout.ppLayoutBlank);
            Items.Insert(Index - 1, slide);
            return slide;
        }

        public Slide Add(int Index, PpSlideLayout Layout) => Add(Index, (int)Layout);
    }

    public class Slide
    {
        private readonly Slides owner;

        internal Slide(Slides owner, bool hasTitle)
        {
            this.owner = owner;
            Shapes = new Shapes(hasTitle);
        }

        public Shapes Shapes { get; }
        public TimeLine TimeLine { get; } = new TimeLine();
        public void Delete() => owner.Items.Remove(this);
    }

    public class Shapes
    {
        internal readonly List<Shape> Items = new List<Shape>();
        private readonly Shape titlePlaceholder;

        internal Shapes(bool hasTitle)
        {
            if (hasTitle)
                Items.Add(titlePlaceholder = new Shape(this));
        }

        public int Count => Items.Count;

        public Shape Title
        {
            get
            {
                // PowerPoint raises a COM error for a slide without a title. This stub throws
                // InvalidOperationException, including after the title shape is deleted.
                if (titlePlaceholder == null || !Items.Contains(titlePlaceholder))
                    throw new InvalidOperationException("This slide has no title.");
                return titlePlaceholder;
            }
        }

        /// <summary>Takes a plain int, as PowerPoint's late binding does for script callers.</summary>
        public Shape AddShape(int Type, float Left, float Top, float Width, float Height)
        {
            // The type and geometry are ignored here. AddLine also ignores its coordinates, and
            // the shapes have no position or size.
            var shape = new Shape(this);
            Items.Add(shape);
            return shape;
        }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
            => AddShape((int)Type, Left, Top, Width, Height);

        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY)
        {
            var line = new Shape(this);
            Items.Add(line);
            return line;
        }
    }

    public class Shape
    {
        private readonly Shapes owner;
        internal Shape(Shapes owner) { this.owner = owner; }

        public TextFrame TextFrame { get; } = new TextFrame();
        public LineFormat Line { get; } = new LineFormat();
        public void Delete() => owner.Items.Remove(this);
    }

    public class TextFrame
    {
        public TextRange TextRange { get; } = new TextRange();
        public MsoVerticalAnchor VerticalAnchor { get; set; } = MsoVerticalAnchor.msoAnchorTop;
    }

    public class TextRange
    {
        public string Text { get; set; } = "";
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
    }

    public class ParagraphFormat
    {
        public PpParagraphAlignment Alignment { get; set; } = PpParagraphAlignment.ppAlignLeft;
    }

    public class LineFormat
    {
        public MsoArrowheadStyle EndArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;
        public MsoLineStyle Style { get; set; } = MsoLineStyle.msoLineSingle;
    }

    public class TimeLine
    {
        public Sequence MainSequence { get; } = new Sequence();
    }

    public class Sequence
    {
        internal readonly List<Effect> Items = new List<Effect>();

        /// <summary>Takes plain ints, as PowerPoint's late binding does for script callers.</summary>
        public Effect AddEffect(Shape Shape, int effectId, int Level = 0, int trigger = 1, int Index = -1)
        {
            // The effect id, level and trigger are ignored here, so the effect has no type or
            // timing.
            var effect = new Effect(this);
            if (Index < 1 || Index > Items.Count)
                Items.Add(effect);
            else
                Items.Insert(Index - 1, effect);
            return effect;
        }

        public Effect AddEffect(Shape Shape, MsoAnimEffect effectId, MsoAnimateByLevel Level, MsoAnimTriggerType trigger, int Index)
            => AddEffect(Shape, (int)effectId, (int)Level, (int)trigger, Index);
    }

    public class Effect
    {
        private readonly Sequence owner;
        internal Effect(Sequence owner) { this.owner = owner; }
        public void Delete() => owner.Items.Remove(this);
    }

    public enum PpSlideLayout
    {
        ppLayoutMixed = -2,
        ppLayoutTitle = 1,
        ppLayoutText = 2,
        ppLayoutTwoColumnText = 3,
        ppLayoutTable = 4,
        ppLayoutTitleOnly = 11,
        ppLayoutBlank = 12,
        ppLayoutObject = 16,
        ppLayoutCustom = 32,
        ppLayoutComparison = 34,
        ppLayoutContentWithCaption = 35,
        ppLayoutPictureWithCaption = 36
    }

    public enum PpParagraphAlignment
    {
        ppAlignmentMixed = -2,
        ppAlignLeft = 1,
        ppAlignCenter = 2,
        ppAlignRight = 3,
        ppAlignJustify = 4,
        ppAlignDistribute = 5,
        ppAlignThaiDistribute = 6,
        ppAlignJustifyLow = 7
    }

    public enum MsoAnimEffect
    {
        msoAnimEffectCustom = 0,
        msoAnimEffectAppear = 1,
        msoAnimEffectFly = 2,
        msoAnimEffectFade = 10,
        msoAnimEffectWipe = 22,
        msoAnimEffectZoom = 23,
        msoAnimEffectBounce = 26,
        msoAnimEffectGrowShrink = 59,
        msoAnimEffectSpin = 61,
        msoAnimEffectTeeter = 80,
        msoAnimEffectPathCircle = 86,
        msoAnimEffectPathHeart = 94
    }

    public enum MsoAnimateByLevel
    {
        msoAnimateLevelMixed = -1,
        msoAnimateLevelNone = 0,
        msoAnimateTextByAllLevels = 1,
        msoAnimateTextByFirstLevel = 2
    }

    public enum MsoAnimTriggerType
    {
        msoAnimTriggerMixed = -1,
        msoAnimTriggerNone = 0,
        msoAnimTriggerOnPageClick = 1,
        msoAnimTriggerWithPrevious = 2,
        msoAnimTriggerAfterPrevious = 3,
        msoAnimTriggerOnShapeClick = 4
    }
}
