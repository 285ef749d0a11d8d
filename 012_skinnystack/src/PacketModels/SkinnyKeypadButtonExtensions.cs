/*
 * Converts between keypad characters and SkinnyKeypadButton values in both directions, covering
 * the digits 0 to 9, uppercase A to D, '*' and '#'. For these sixteen symbols the two methods undo
 * each other. Any other input maps to SkinnyKeypadButton.Unknown one way and to '\0' the other
 * way.
 */
using DomainModel;

namespace skinny_stack.PacketModels
{
  static public class SkinnyKeypadButtonExtensions
  {
    /// <summary>
    /// Matching is case-sensitive, so 'a' gives Unknown, as do spaces and any character not listed.
    /// For example, '#'.ToSkinnyKeypadButton() gives Pound, and Pound.ToChar() returns '#'.
    /// </summary>
    static public SkinnyKeypadButton ToSkinnyKeypadButton(this char btn_char)
    {
      var result = SkinnyKeypadButton.Unknown;

      switch (btn_char)
      {
        case '0':
          result = SkinnyKeypadButton.Zero;
          break;
        case '1':
          result = SkinnyKeypadButton.One;
          break;
        case '2':
          result = SkinnyKeypadButton.Two;
          break;
        case '3':
          result = SkinnyKeypadButton.Three;
          break;
        case '4':
          result = SkinnyKeypadButton.Four;
          break;
        case '5':
          result = SkinnyKeypadButton.Five;
          break;
        case '6':
          result = SkinnyKeypadButton.Six;
          break;
        case '7':
          result = SkinnyKeypadButton.Seven;
          break;
        case '8':
          result = SkinnyKeypadButton.Eight;
          break;
        case '9':
          result = SkinnyKeypadButton.Nine;
          break;
        // Only uppercase letters are recognized here.
        case 'A':
          result = SkinnyKeypadButton.A;
          break;
        case 'B':
          result = SkinnyKeypadButton.B;
          break;
        case 'C':
          result = SkinnyKeypadButton.C;
          break;
        case 'D':
          result = SkinnyKeypadButton.D;
          break;
        case '*':
          result = SkinnyKeypadButton.Star;
          break;
        case '#':
          result = SkinnyKeypadButton.Pound;
          break;
        default:
          break;
      }
      
      return result;
    }

    /// <summary>
    /// Unknown and any button value not listed below return '\0', so a round trip through an
    /// unlisted button yields '\0' and not a keypad symbol.
    /// </summary>
    static public char ToChar(this SkinnyKeypadButton keypad_button)
    {
      var result = '\0';

      switch (keypad_button)
      {
        case SkinnyKeypadButton.Zero:
          result = '0';
          break;
        case SkinnyKeypadButton.One:
          result = '1';
          break;
        case SkinnyKeypadButton.Two:
          result = '2';
          break;
        case SkinnyKeypadButton.Three:
          result = '3';
          break;
        case SkinnyKeypadButton.Four:
          result = '4';
          break;
        case SkinnyKeypadButton.Five:
          result = '5';
          break;
        case SkinnyKeypadButton.Six:
          result = '6';
          break;
        case SkinnyKeypadButton.Seven:
          result = '7';
          break;
        case SkinnyKeypadButton.Eight:
          result = '8';
          break;
        case SkinnyKeypadButton.Nine:
          result = '9';
          break;
        case SkinnyKeypadButton.A:
          result = 'A';
          break;
        case SkinnyKeypadButton.B:
          result = 'B';
          break;
        case SkinnyKeypadButton.C:
          result = 'C';
          break;
        case SkinnyKeypadButton.D:
          result = 'D';
          break;
        case SkinnyKeypadButton.Star:
          result = '*';
          break;
        case SkinnyKeypadButton.Pound:
          result = '#';
          break;
        default:
          break;
      }

      return result;
    }
  }
}
