/*
 * A message encoding binding element that wraps another one (the SOAP 1.1 text encoder). Its
 * encoder gzips every message it writes and sends it as application/x-gzip, and unzips every
 * gzip-compressed message it reads; anything else goes to the inner encoder untouched.
 */
namespace Zalvizo.DswsApi.WcfCompressionUtil
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.ServiceModel.Channels;
    using System.Xml;

    /// <summary>
    /// Every member goes through InnerMessageEncodingBindingElement, so it must be set before the
    /// element is used. That includes MessageVersion, which is read and written on the inner
    /// element.
    /// </summary>
    internal sealed class CompressionMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        /// <summary>
        /// The encoding binding element whose encoder reads and writes the uncompressed messages.
        /// </summary>
        public MessageEncodingBindingElement InnerMessageEncodingBindingElement { get; set; }

        public override MessageVersion MessageVersion
        {
            get { return InnerMessageEncodingBindingElement.MessageVersion; }
            set { InnerMessageEncodingBindingElement.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new CompressionMessageEncoderFactory(InnerMessageEncodingBindingElement.CreateMessageEncoderFactory());
        }

        /// <summary>
        /// The inner element is cloned too, so the copy and the original never share one inner
        /// element.
        /// </summary>
        public override BindingElement Clone()
        {
            return new CompressionMessageEncodingBindingElement
            {
                InnerMessageEncodingBindingElement = (MessageEncodingBindingElement)InnerMessageEncodingBindingElement.Clone()
            };
        }

        /// <summary>
        /// Reader quotas come from the inner element, so its size limits apply to the decompressed
        /// XML. All other properties fall to the base class.
        /// </summary>
        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(XmlDictionaryReaderQuotas))
            {
                return InnerMessageEncodingBindingElement.GetProperty<T>(context);
            }
            return base.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // Adding itself to the binding parameters is how the transport below finds the message
            // encoding element. Without this, the transport would use its default encoder. The
            // same is done in CanBuildChannelFactory.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.CanBuildInnerChannelFactory<TChannel>();
        }

        /// <summary>
        /// The factory creates one encoder when it is constructed and returns that same instance
        /// each time.
        /// </summary>
        private sealed class CompressionMessageEncoderFactory : MessageEncoderFactory
        {
            private readonly MessageEncoder _encoder;

            public CompressionMessageEncoderFactory(MessageEncoderFactory innerFactory)
            {
                _encoder = new CompressionMessageEncoder(innerFactory.Encoder);
            }

            public override MessageEncoder Encoder
            {
                get { return _encoder; }
            }

            public override MessageVersion MessageVersion
            {
                get { return _encoder.MessageVersion; }
            }
        }

        private sealed class CompressionMessageEncoder : MessageEncoder
        {
            private const string GZipContentType = "application/x-gzip";

            private readonly MessageEncoder _inner;

            public CompressionMessageEncoder(MessageEncoder inner)
            {
                _inner = inner;
            }

            /// <summary>
            /// Both ContentType and MediaType are always the gzip type, so every outgoing message
            /// is labelled application/x-gzip.
            /// </summary>
            public override string ContentType
            {
                get { return GZipContentType; }
            }

            public override string MediaType
            {
                get { return GZipContentType; }
            }

            public override MessageVersion MessageVersion
            {
                get { return _inner.MessageVersion; }
            }

            /// <summary>
            /// Gzip types are matched by prefix, so a type with parameters after it also passes.
            /// Types the inner encoder accepts, such as an uncompressed reply, pass as well.
            /// </summary>
            public override bool IsContentTypeSupported(string contentType)
            {
                return contentType.StartsWith(GZipContentType, StringComparison.OrdinalIgnoreCase) || _inner.IsContentTypeSupported(contentType);
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                // Whether to decompress is decided by the first two bytes of the body, not by the
                // content type.
                if (!IsGZip(buffer.Array, buffer.Offset, buffer.Count))
                {
                    return _inner.ReadMessage(buffer, bufferManager, contentType);
                }

                byte[] plain = Decompress(new MemoryStream(buffer.Array, buffer.Offset, buffer.Count));
                // TakeBuffer may hand back a larger array, so the segment is cut to plain.Length.
                // The content type is switched to the inner one because the inner encoder does not
                // read the gzip type.
                byte[] pooled = bufferManager.TakeBuffer(plain.Length);
                Buffer.BlockCopy(plain, 0, pooled, 0, plain.Length);
                return _inner.ReadMessage(new ArraySegment<byte>(pooled, 0, plain.Length), bufferManager, _inner.ContentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                // The whole stream is copied into memory first, because the two-byte check needs
                // to look ahead on a stream that may not seek.
                var received = new MemoryStream();
                stream.CopyTo(received);
                byte[] bytes = received.ToArray();

                if (!IsGZip(bytes, 0, bytes.Length))
                {
                    return _inner.ReadMessage(new MemoryStream(bytes), maxSizeOfHeaders, contentType);
                }
                return _inner.ReadMessage(new MemoryStream(Decompress(new MemoryStream(bytes))), maxSizeOfHeaders, _inner.ContentType);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                // The inner encoder writes at offset 0 because its bytes are only an intermediate
                // step. Its buffer is returned to the manager as soon as the bytes are compressed.
                ArraySegment<byte> plain = _inner.WriteMessage(message, maxMessageSize, bufferManager, 0);

                byte[] zipped;
                using (var output = new MemoryStream())
                {
                    // leaveOpen keeps output usable after the gzip stream is disposed. The dispose
                    // writes the gzip trailer, so ToArray has to come after it.
                    using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                    {
                        gzip.Write(plain.Array, plain.Offset, plain.Count);
                    }
                    zipped = output.ToArray();
                }
                bufferManager.ReturnBuffer(plain.Array);

                // The caller's messageOffset is left free at the front of the buffer. For example,
                // an offset of 8 and 100 zipped bytes give TakeBuffer(108), with the data at index
                // 8 and a segment of (8, 100).
                byte[] pooled = bufferManager.TakeBuffer(messageOffset + zipped.Length);
                Buffer.BlockCopy(zipped, 0, pooled, messageOffset, zipped.Length);
                return new ArraySegment<byte>(pooled, messageOffset, zipped.Length);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                // The inner encoder writes straight into the gzip stream. Disposing it finishes
                // the gzip data, and leaveOpen keeps the caller's stream open for the Flush.
                using (var gzip = new GZipStream(stream, CompressionMode.Compress, true))
                {
                    _inner.WriteMessage(message, gzip);
                }
                stream.Flush();
            }

            /// <summary>
            /// A body shorter than two bytes, including an empty one, is not treated as gzip and
            /// goes to the inner encoder.
            /// </summary>
            private static bool IsGZip(byte[] bytes, int offset, int count)
            {
                // Every gzip stream starts with the two magic bytes 0x1f 0x8b.
                return count >= 2 && bytes[offset] == 0x1f && bytes[offset + 1] == 0x8b;
            }

            private static byte[] Decompress(Stream compressed)
            {
                // The whole decompressed message is held in memory. The gzip stream is opened
                // without leaveOpen, so disposing it also closes the compressed stream.
                using (var gzip = new GZipStream(compressed, CompressionMode.Decompress))
                using (var plain = new MemoryStream())
                {
                    gzip.CopyTo(plain);
                    return plain.ToArray();
                }
            }
        }
    }
}
