/*
 * Round-trips each packet kind through Translator, checks that a serialized packet nested in a
 * ServerMessage's content survives escaping, and checks that plain text, an unknown root element
 * and a truncated packet all come back as null.
 */
using ConnectionProvider;
using Xunit;

namespace ConnectionProvider.Tests
{
    public class TranslatorTests
    {
        [Fact]
        public void EveryPacketKindComesBackWithItsFields()
        {
            var command = (Command)Translator.TranslateBack(Translator.Translate(new Command() { Name = "login", Param = "alice secret" }));
            // Quotes, '<' and '&' must survive the XML escaping.
            var message = (Message)Translator.TranslateBack(Translator.Translate(new Message() { User = "alice", Content = "a < b & \"c\"" }));
            var serverMessage = (ServerMessage)Translator.TranslateBack(Translator.Translate(new ServerMessage("alice joined")));
            var channelList = (ChannelList)Translator.TranslateBack(Translator.Translate(new ChannelList("lobby#0@alice#0+;")));

            Assert.Equal(("login", "alice secret"), (command.Name, command.Param));
            Assert.Equal(("alice", "a < b & \"c\""), (message.User, message.Content));
            Assert.Equal("alice joined", serverMessage.Content);
            Assert.Equal("lobby#0@alice#0+;", channelList.Channels);
        }

        [Fact]
        public void PacketInsideServerMessageComesBackWhole()
        {
            // As MainWindow's MessageSent handler unwraps it
            string inner = Translator.Translate(new ServerMessage("<= bob left"));
            // The inner packet's markup is escaped as text inside the outer one, so one
            // TranslateBack gives back the exact inner text.
            var outer = (ServerMessage)Translator.TranslateBack(Translator.Translate(new ServerMessage(inner)));

            Assert.Equal(inner, outer.Content);
            Assert.Equal("<= bob left", ((ServerMessage)Translator.TranslateBack(outer.Content)).Content);
        }

        [Theory]
        [InlineData("hello")]
        [InlineData("<Unknown><Content>x</Content></Unknown>")]
        [InlineData("<Message><User>alice</User>")]
        public void TextThatIsNoPacketGivesNull(string text)
        {
            // 'hello' fails in the reader, the unknown root matches no packet class, and the
            // truncated Message fails in the serializer; each path must give null.
            Assert.Null(Translator.TranslateBack(text));
        }
    }
}
