/*
 * Base control that gives derived views a language object and an extended-view flag. The
 * constructors chain, so the German default is built first and then replaced.
 */
using libSmartCard.UI;
using System.Windows.Forms;

namespace libInterface;

public class ucLanguage : UserControl
{
    protected mL myLanguage;
    protected bool extendedView;

    public ucLanguage()
    {
        myLanguage = new mL(Languages.German);
        extendedView = false;
    }

    public ucLanguage(mL Language)
        : this()
    {
        // A null language keeps the German default from the parameterless constructor.
        if (Language != null)
            myLanguage = Language;
    }

    public ucLanguage(mL Language, bool extended)
        : this(Language)
    {
        extendedView = extended;
    }

    public virtual void updateLanguage(Languages l)
    {
        myLanguage.Language = l;
    }

    public virtual void updateExtended(bool extended)
    {
        extendedView=extended;
    }
}
