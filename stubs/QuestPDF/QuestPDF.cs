// Stand-in for QuestPDF (no version is served here). Only the members Form1 calls: each page holds one
// image fitted to the page's width inside its margin, written as a real PDF through PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public sealed class PageSize
    {
        public PageSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }

        // The same size with the longer side across.
        public PageSize Landscape() => new PageSize(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public interface IContainer
    {
        IContainer AlignTop();
        ImageDescriptor Image(byte[] imageData);
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        // A4 in points (1/72 in).
        public static readonly PageSize A4 = new PageSize(595.28, 841.89);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}

namespace QuestPDF.Fluent
{
    public sealed class PageDescriptor : IContainer
    {
        internal PageSize PageSize = PageSizes.A4;
        internal double MarginPoints;
        internal XColor Color = XColors.White;
        internal ImageDescriptor ImageContent;

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value, Unit unit) => MarginPoints = value * UnitToPoints(unit);

        public void PageColor(string color) => Color = XColor.FromArgb(Convert.ToInt32(color.TrimStart('#'), 16) | unchecked((int)0xFF000000));

        public IContainer Content() => this;

        /// <summary>
        /// AlignTop returns the page unchanged here and positions nothing, while QuestPDF returns a
        /// new container that puts its content at the top.
        /// </summary>
        public IContainer AlignTop() => this;

        public ImageDescriptor Image(byte[] imageData) => ImageContent = new ImageDescriptor(imageData);

        private static double UnitToPoints(Unit unit) =>
            unit == Unit.Millimetre ? 72 / 25.4 : unit == Unit.Centimetre ? 72 / 2.54 : unit == Unit.Inch ? 72 : 1;
    }

    public sealed class ImageDescriptor
    {
        internal readonly byte[] Data;
        internal ImageDescriptor(byte[] data) { Data = data; }

        // Width-fitting is the only scaling this stand-in draws, so the call just returns the descriptor.
        public ImageDescriptor FitWidth() => this;
    }

    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new List<PageDescriptor>();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var doc = new Document();
            handler(doc);
            return doc;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        public void GeneratePdf(string filePath)
        {
            using var pdf = new PdfDocument();
            foreach (var p in _pages)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(p.PageSize.Width);
                page.Height = XUnit.FromPoint(p.PageSize.Height);
                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawRectangle(new XSolidBrush(p.Color), 0, 0, p.PageSize.Width, p.PageSize.Height);
                if (p.ImageContent == null) continue;

                using var ms = new MemoryStream(p.ImageContent.Data);
                using var img = XImage.FromStream(ms);
                var w = p.PageSize.Width - 2 * p.MarginPoints;
                var h = w * img.PixelHeight / img.PixelWidth;
                gfx.DrawImage(img, p.MarginPoints, p.MarginPoints, w, h);
            }
            pdf.Save(filePath);
        }
    }
}
