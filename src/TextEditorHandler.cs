/*
 * Formats the selection of one RichTextBox: style toggles flip a single FontStyle flag on the
 * selection font, dialogs set font, text color and highlight, and UpdateButtonStates redraws the
 * four style buttons to match. The toggles call UpdateButtonStates themselves; other callers must
 * call it after the selection moves. When the selection holds more than one font, SelectionFont is
 * null and both the toggles and the button refresh do nothing.
 */
using System.Drawing;
using System.Windows.Forms;

public class TextEditorHandler
{
    private RichTextBox richTextBox;
    private Button boldButton;
    private Button italicButton;
    private Button underlineButton;
    private Button strikethroughButton;
    private Button highlightButton;
    private Button textColorButton;

    public TextEditorHandler(RichTextBox richTextBox, Button boldButton, Button italicButton, Button underlineButton, Button strikethroughButton, Button highlightButton, Button textColorButton)
    {
        this.richTextBox = richTextBox;
        this.boldButton = boldButton;
        this.italicButton = italicButton;
        this.underlineButton = underlineButton;
        this.strikethroughButton = strikethroughButton;
        this.highlightButton = highlightButton;
        this.textColorButton = textColorButton;
    }

    public void ApplyBold()
    {
        ToggleFontStyle(FontStyle.Bold);
    }

    public void ApplyItalic()
    {
        ToggleFontStyle(FontStyle.Italic);
    }

    public void ApplyUnderline()
    {
        ToggleFontStyle(FontStyle.Underline);
    }

    public void ApplyStrikethrough()
    {
        ToggleFontStyle(FontStyle.Strikeout);
    }

    /// <summary>
    /// Flips one flag and keeps the rest: Bold|Italic toggled with Bold gives Italic, and toggled
    /// with Underline gives Bold|Italic|Underline.
    /// </summary>
    private void ToggleFontStyle(FontStyle style)
    {
        if (richTextBox.SelectionFont != null)
        {
            Font currentFont = richTextBox.SelectionFont;
            FontStyle newFontStyle;

            if (currentFont.Style.HasFlag(style))
            {
                newFontStyle = currentFont.Style & ~style;
            }
            else
            {
                newFontStyle = currentFont.Style | style;
            }

            // Font is immutable, so a new one is built with the same family and size and only the
            // style changed.
            richTextBox.SelectionFont = new Font(
                currentFont.FontFamily,
                currentFont.Size,
                newFontStyle
            );

            UpdateButtonStates();
        }
    }

    public void ChangeFont()
    {
        using (FontDialog fontDialog = new FontDialog())
        {
            // May be null for a mixed selection; the dialog then opens with its own default.
            fontDialog.Font = richTextBox.SelectionFont;
            if (fontDialog.ShowDialog() == DialogResult.OK)
            {
                richTextBox.SelectionFont = fontDialog.Font;
            }
        }
    }

    public void HighlightText()
    {
        using (ColorDialog colorDialog = new ColorDialog())
        {
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                // Sets only the background of the selected text, not the whole box.
                richTextBox.SelectionBackColor = colorDialog.Color;
            }
        }
    }

    public void ChangeTextColor()
    {
        using (ColorDialog colorDialog = new ColorDialog())
        {
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                richTextBox.SelectionColor = colorDialog.Color;
            }
        }
    }

    /// <summary>
    /// Each button shows its active state with a transparent background and a 1-pixel border.
    /// </summary>
    public void UpdateButtonStates()
    {
        if (richTextBox.SelectionFont != null)
        {
            FontStyle currentStyle = richTextBox.SelectionFont.Style;

            // Bold

            if (currentStyle.HasFlag(FontStyle.Bold))
            {
                // The active branch changes only these two properties, so font, image and
                // alignment stay as last set.
                boldButton.BackColor = Color.Transparent;
                boldButton.FlatAppearance.BorderSize = 1;
            }
            else

            {

                // The inactive branch resets the whole look: flat style, no border, icon above,
                // text below.
                boldButton.UseVisualStyleBackColor = true;
                boldButton.FlatAppearance.BorderSize = 0;
                boldButton.FlatStyle = FlatStyle.Flat;
                // Bold and italic use 9.75 pt here, while underline and strikethrough use 8.25 pt.
                boldButton.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
                boldButton.Image = EasyPaste.Properties.Resources.bold;
                boldButton.ImageAlign = ContentAlignment.TopCenter;
                boldButton.TextAlign = ContentAlignment.BottomCenter;
            }

            // Italic
            if (currentStyle.HasFlag(FontStyle.Italic))
            {
                italicButton.BackColor = Color.Transparent;
                italicButton.FlatAppearance.BorderSize = 1;
            }
            else

            {

                italicButton.UseVisualStyleBackColor = true;
                italicButton.FlatAppearance.BorderSize = 0;
                italicButton.FlatStyle = FlatStyle.Flat;
                italicButton.Font = new Font("Segoe UI", 9.75F, FontStyle.Italic);
                italicButton.Image = EasyPaste.Properties.Resources.italics;
                italicButton.ImageAlign = ContentAlignment.TopCenter;
                italicButton.TextAlign = ContentAlignment.BottomCenter;
            }

            // Underline
            if (currentStyle.HasFlag(FontStyle.Underline))
            {
                underlineButton.BackColor = Color.Transparent;
                underlineButton.FlatAppearance.BorderSize = 1;
            }
            else

            {

                underlineButton.UseVisualStyleBackColor = true;
                underlineButton.FlatAppearance.BorderSize = 0;
                underlineButton.FlatStyle = FlatStyle.Flat;
                underlineButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Underline);
                underlineButton.Image = EasyPaste.Properties.Resources.underline;
                underlineButton.ImageAlign = ContentAlignment.TopCenter;
                underlineButton.TextAlign = ContentAlignment.BottomCenter;
            }

            // Strikethrough
            if (currentStyle.HasFlag(FontStyle.Strikeout))
            {
                strikethroughButton.BackColor = Color.Transparent;
                strikethroughButton.FlatAppearance.BorderSize = 1;
            }
            else

            {

                strikethroughButton.UseVisualStyleBackColor = true;
                strikethroughButton.FlatAppearance.BorderSize = 0;
                strikethroughButton.FlatStyle = FlatStyle.Flat;
                strikethroughButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Strikeout);
                strikethroughButton.Image = EasyPaste.Properties.Resources.strikethrough;
                strikethroughButton.ImageAlign = ContentAlignment.TopCenter;
                strikethroughButton.TextAlign = ContentAlignment.BottomCenter;
            }
        }
    }
}
