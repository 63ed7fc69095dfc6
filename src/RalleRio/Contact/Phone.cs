/*
 * Holds a text value together with a type and a preferred flag, and converts the text to and from
 * vCard property text. Phone, EMail, Url and Label add nothing except constructors that pass their
 * arguments on, and Label always passes false for the preferred flag.
 */
using System;
using System.Xml.Serialization;
using VelnoZa;


namespace RalleRio.Contact {
public class TypePrefText : TypePref
{

    [SerializeAsInnerText]
    public string Text { get; set; }

    public TypePrefText() {
    }

    public TypePrefText(bool pref, string type, string text) {
        this.Preferred = pref;
        this.Type = type;
        this.Text = text;
    }


    /// <summary>
    /// Versions below 3 get the text unchanged, while version 3 and above get it escaped.
    /// </summary>
    public override string vCardValue(vCard vcard) {
        if (vcard.Version < 3) {
            return Text;
        } else {
            return vCard.EscapeValue(Text);
        }
    }


    /// <summary>
    /// The text is unescaped with the version 3 rules whatever the vCard's version is.
    /// </summary>
    public override void ReadvCardValue(string value, vCard vcard) {
        Text = vcard.UnescapeValue3(value);
    }

    /// <summary>
    /// The preferred flag is not checked.
    /// </summary>
    public bool IsEmpty() {
        return string.IsNullOrEmpty(Type) && string.IsNullOrEmpty(Text);
    }
}

public class Phone : TypePrefText {
    public Phone() {
    }

    public Phone(bool pref, string type, string text) :
        base(pref, type, text) {
    }
}

public class EMail : TypePrefText {
    public EMail() {
    }

    public EMail(bool pref, string type, string text) :
        base(pref, type, text) {
    }
}

public class Url : TypePrefText {
    public Url() {
    }

    public Url(bool pref, string type, string text) :
        base(pref, type, text) {
    }
}

public class Label : TypePrefText {
    public Label() {
    }

    public Label(string type, string text) :
        base(false, type, text) {
    }
}

}
