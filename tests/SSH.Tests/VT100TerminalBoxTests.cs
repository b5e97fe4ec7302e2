using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValteMex.SSH;
using Xunit;

namespace SSH.Tests
{
	// The terminal of a connection tab (WinForms, run under xvfb): what the server sends is drawn as a
	// terminal would, and keys become the bytes sent to the server.
	public class VT100TerminalBoxTests
	{
		const string Esc = "\x1b";

		// WinForms hands keys to these protected members; the tab only sees TextSent.
		class Terminal : VT100TerminalBox
		{
			public readonly List<byte[]> Sent = new List<byte[]>();

			public Terminal()
			{
				TextSent += (sender, e) => Sent.Add(e.Item);
			}

			public bool Press(Keys keys)
			{
				Message message = new Message();
				return ProcessCmdKey(ref message, keys);
			}

			public void Type(char c)
			{
				OnKeyPress(new KeyPressEventArgs(c));
			}
		}

		static Terminal Received(params string[] responses)
		{
			Terminal terminal = new Terminal();
			terminal.CreateControl();
			foreach (string response in responses)
			{
				terminal.SetServerResponse(response.Select(c => (byte) c).ToArray());
			}
			return terminal;
		}

		[Fact]
		public void ShowsServerTextAsATerminalWould()
		{
			Terminal terminal = Received("login: alice\r\nPassword:\n\r\r\nWelcome\bE\a\0 to \x82t\xe9");

			Assert.Equal("login: alice\nPassword:\n\nWelcomE to \u00e9t\u0398", terminal.Text);
		}

		[Theory]
		[InlineData("aaaaaaaa\r\nbbbbbbbb\r\ncccccccc" + Esc + "[2;5HX", "aaaaaaaa\nbbbbXbbb\ncccccccc")]
		[InlineData("aaaaaaaa\r\nbbbbbbbb" + Esc + "[HX", "Xaaaaaaa\nbbbbbbbb")]
		[InlineData("aaaaaaaa\r\nbbbb" + Esc + "[AX", "aaaaXaaa\nbbbb")]
		[InlineData("aaaaaaaa\r\nbbbbbbbb" + Esc + "[1;3H" + Esc + "[BX", "aaaaaaaa\nbbXbbbbb")]
		[InlineData("abc" + Esc + "[2BX", "abc\n\n   X")]
		[InlineData("abcdefgh" + Esc + "[1;1H" + Esc + "[3CX", "abcXefgh")]
		[InlineData("abcdefgh" + Esc + "[3DX", "abcdeXgh")]
		[InlineData("aaaa\r\nbbbb\r\ncccc" + Esc + "[H" + Esc + "[1EX", "aaaa\nXbbb\ncccc")]
		[InlineData("aaaa\r\nbbbb\r\ncccc" + Esc + "[H" + Esc + "EX", "aaaa\nXbbb\ncccc")]
		[InlineData("\bab\bX", "aX")]
		public void CursorMovesAsATerminalWould(string received, string shown)
		{
			Assert.Equal(shown, Received(received).Text);
		}

		[Fact]
		public void CursorPositionIsCountedFromTheTopOfTheVisibleScreen()
		{
			string thirtyLines = string.Join("\r\n", Enumerable.Range(1, 30).Select(i => "line" + i));

			Terminal terminal = Received(thirtyLines + Esc + "[1;1HX");

			Assert.Equal("Xine7", terminal.Text.Split('\n')[6]);
		}

		[Fact]
		public void ASequenceCutBetweenTwoResponsesIsCompletedByTheNext()
		{
			Assert.Equal("abcdeXgh", Received("abcdefgh" + Esc + "[", "3DX").Text);
		}

		[Theory]
		[InlineData("abcdefgh\r\nxyz" + Esc + "[1;4H" + Esc + "[KX", "abcX\nxyz")]
		[InlineData("abcdefgh" + Esc + "[1;4H" + Esc + "[1KX", "   Xefgh")]
		[InlineData("abcdefgh" + Esc + "[1;4H" + Esc + "[2KX", "   X")]
		[InlineData("aaaa\r\nbbbb\r\ncccc" + Esc + "[2;3H" + Esc + "[JX", "aaaa\nbbX")]
		[InlineData("aaaa\r\nbbbb" + Esc + "[H" + Esc + "[2JX", "X")]
		public void EraseAsATerminalWould(string received, string shown)
		{
			Assert.Equal(shown, Received(received).Text);
		}

		// Mono's RichTextBox does not keep colours per character reliably, so this reads the colours the
		// terminal sets at its cursor for the text that follows (the background one, which Mono reports back).
		[Fact]
		public void InverseVideoSwapsTheColoursOfWhatFollowsUntilReset()
		{
			Terminal terminal = Received("a");
			string[] responses = { Esc + "[7m", "b", Esc + "[0m", Esc + "[1;7m", Esc + "[m", Esc + "[7m", Esc + "[27m", Esc + "[31;7m" + Esc + "[4m" };

			bool[] inverse = responses.Select(response =>
			{
				terminal.SetServerResponse(response.Select(c => (byte) c).ToArray());
				return terminal.SelectionBackColor == terminal.ForeColor;
			}).ToArray();

			Assert.Equal(new[] { true, true, false, true, false, true, false, true }, inverse);
			Assert.Equal("ab", terminal.Text);
		}

		[Theory]
		[InlineData(Keys.Control | Keys.Z, new byte[] { 0x1A })]
		[InlineData(Keys.Control | Keys.C, new byte[] { 0x03 })]
		[InlineData(Keys.Up, new byte[] { 27, 91, 65 })]
		[InlineData(Keys.Down, new byte[] { 27, 91, 66 })]
		[InlineData(Keys.Right, new byte[] { 27, 91, 67 })]
		[InlineData(Keys.Left, new byte[] { 27, 91, 68 })]
		[InlineData(Keys.Return, new byte[] { 0x0D })]
		[InlineData(Keys.Back, new byte[] { 0x08 })]
		[InlineData(Keys.Delete, new byte[] { 0x7F })]
		public void ControlAndCursorKeysSendTheirTerminalBytes(Keys keys, byte[] bytes)
		{
			Terminal terminal = Received("$ ");

			Assert.True(terminal.Press(keys));

			Assert.Equal(bytes, Assert.Single(terminal.Sent));
			Assert.Equal("$ ", terminal.Text);
		}

		[Fact]
		public void TypedCharactersAreSentNotShownAndOtherKeysAreLeftToWindowsForms()
		{
			Terminal terminal = Received("$ ");

			terminal.Type('l');
			terminal.Type('s');
			terminal.Type('\u03a3');
			bool handled = terminal.Press(Keys.F1);

			Assert.False(handled);
			// A key above 255 goes out in the code page the terminal reads with (437: sigma is 0xE4).
			Assert.Equal(new[] { new byte[] { (byte) 'l' }, new byte[] { (byte) 's' }, new byte[] { 0xE4 } }, terminal.Sent);
			Assert.Equal("$ ", terminal.Text);
		}
	}
}
