/*
 * Renders synthetic Character Info regions and checks that CharacterOcr reads the name only when
 * the heading region shows that panel, plus how NameFromText filters raw text.
 */
using System.Drawing;
using Xunit;

namespace ArcheAgeLive.Tests;

public class CharacterOcrTests
{
    // One region of the game's Character Info panel: light text on the panel's dark ground.
    static Bitmap Region(string text, int width, int height, float size)
    {
        var image = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.FromArgb(28, 30, 38));
        using var font = new Font("DejaVu Sans", size, FontStyle.Regular, GraphicsUnit.Pixel);
        graphics.DrawString(text, font, Brushes.WhiteSmoke, 4, 3);
        return image;
    }

    [Fact]
    public void NameIsReadFromTheCharacterInfoPanel()
    {
        using var reader = new CharacterOcr();
        using var name = Region("Eldrinor", 280, 40, 22);
        using var level = Region("Lv. 55", 110, 28, 16);
        using (var heading = Region("Character Info", 220, 28, 16))
            Assert.Equal((true, "Eldrinor"), reader.Read(heading, name, level));
        using (var other = Region("Inventory", 220, 28, 16))
            Assert.Equal((false, null), reader.Read(other, name, level));
        // A name with a space is rejected as empty, while a curly apostrophe is kept as part of
        // one word.
        Assert.Equal("", CharacterOcr.NameFromText("Eldrinor Varn"));
        Assert.Equal("O’Varn", CharacterOcr.NameFromText("O’Varn"));
    }
}
