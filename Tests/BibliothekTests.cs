/*
 * Round-trips library messages through the serializer: a public message with file content must
 * come back as the same type with its bytes, filename and text intact, while a serialized object
 * of a type outside the library must fail to deserialize.
 */
using System;
using System.Runtime.Serialization;
using TimeServerLibrary;
using Xunit;

namespace Tests
{
    public class BibliothekTests
    {
        [Fact]
        public void NachrichtMitDateiKommtGanzAn()
        {
            // Includes 10 and 13, the line-break bytes, since messages travel one per line.
            byte[] datei = { 0, 10, 13, 255 };
            object o = NachrichtenSerializer.DeserializeObject(NachrichtenSerializer.SerializeObject(
                new PublicNachricht { nachricht = "Bild", fileContent = datei, filename = "bild.png", fileType = ".png" }));
            PublicNachricht nachricht = Assert.IsType<PublicNachricht>(o);
            Assert.Equal(datei, nachricht.fileContent);
            Assert.Equal("bild.png", nachricht.filename);
            Assert.Equal("Bild", nachricht.nachricht);
        }

        [Fact]
        public void FremderTypWirdAbgelehnt()
        {
            string fremd = NachrichtenSerializer.SerializeObject(new Version(1, 2));
            Assert.Throws<SerializationException>(() => NachrichtenSerializer.DeserializeObject(fremd));
        }
    }
}
