using System.Xml.Serialization;

namespace BrineNor.Utils.PrintLib.Models
{
    /// <summary>
    /// One drawable item of a report page. Its fields are read from the lowercase XML elements
    /// named in the attributes.
    /// </summary>
    public class frxObj
    {
        [XmlElement("pagno")]
        public int PagNo { get; set; }
        [XmlElement("left")]
        public float Left { get; set; }
        [XmlElement("top")]
        public float Top { get; set; }
        [XmlElement("width")]
        public float Width { get; set; }
        [XmlElement("height")]
        public float Height { get; set; }
        [XmlElement("cont")]
        public int Continue { get; set; }
        /// <summary>
        /// Base64 of UTF-16 text, which the loader replaces with the decoded string.
        /// </summary>
        [XmlElement("content")]
        public string Content { get; set; }
        [XmlElement("img")]
        public int Img { get; set; }
        /// <summary>
        /// 5 is text at a point, 8 is text in a box, 6 is a line and 7 is a rectangle. Other values
        /// fail at drawing.
        /// </summary>
        [XmlElement("objtype")]
        public int ObjType { get; set; }
        [XmlElement("objcode")]
        public int ObjCode { get; set; }
        
        // @B – kodowanie wartość logiczna T lub F - FunctionGroup = 73
        // @D;0,-5[,+;+,PO[,NV]] – formatuje daty zgodnie z definicją 
        // @D – zależnie od ustawienia Controlpanel 
        // @I - wyśrodkowanie - Alignment = 44
        // @J – do prawej - Alignment = 52
        // @L;1.12278558635006[,+;+,PO[,NV]] - wstawia liczby do rachunków zgodnie z definicją 
        // @M – wstawia liczby do rachunków z przecinkiem jako separatorem 
        // @M;0,-1;*(*);[,NV] – formatuje liczby zgodnie z definicją 
        // @Y - wyrównanie do lewej - Alignment = 38
        [XmlElement("picture")]
        public string Picture { get; set; }

        [XmlElement("fontface")]
        public string FontFace { get; set; }
        [XmlElement("fontsize")]
        public float FontSize { get; set; }
        /// <summary>
        /// Values of 128 or more are mapped onto the Strikeout flag when the font is created.
        /// </summary>
        [XmlElement("fontstyle")]
        public int FontStyle { get; set; }
        [XmlElement("penred")]
        public int PenRed { get; set; }
        [XmlElement("pengreen")]
        public int PenGreen { get; set; }
        [XmlElement("penblue")]
        public int PenBlue { get; set; }
        [XmlElement("pensize")]
        public int PenSize { get; set; }
        [XmlElement("penpat")]
        public int PenPat { get; set; }
        [XmlElement("fillred")]
        public int FillRed { get; set; }
        [XmlElement("fillgreen")]
        public int FillGreen { get; set; }
        [XmlElement("fillblue")]
        public int FillBlue { get; set; }
        [XmlElement("fillpat")]
        public int FillPat { get; set; }
        [XmlElement("mode")]
        public int Mode { get; set; }
        [XmlElement("fillchar")]
        public string FillChar { get; set; }
        /// <summary>
        /// Alignment for boxed text: 0 is left, 1 is right and 2 is centre.
        /// </summary>
        [XmlElement("offset")]
        public int Offset { get; set; }
        [XmlElement("rulerlines")]
        public int RulerLines { get; set; }
        /// <summary>
        /// Degrees of rotation about the object's top-left corner. 0 means it is drawn unrotated.
        /// </summary>
        [XmlElement("rotation")]
        public int Rotation { get; set; }
    }
}
