/*
 * Reads named header attributes from a Windows Media file through the Format SDK's metadata editor
 * and turns them into text. Open must run first: it creates the editor and opens the file.
 * GetFieldByName views that editor through the header-info interface, asks for an attribute twice
 * (size, then bytes), and decodes strings or 64-bit durations. Close closes the file, and Dispose
 * releases the COM editor and clears both interface fields.
 */
using System;
using WMFSDKWrapper;
using System.Runtime.InteropServices.ComTypes;

namespace WMFMetadataReader
{
    public class MetaDataReader
    {
        /// <summary>
        /// Null until Open runs and again after Dispose; Close and GetFieldByName both dereference
        /// it.
        /// </summary>
        IWMMetadataEditor MetadataEditor;
        /// <summary>
        /// The same COM object as MetadataEditor, cast again on every lookup.
        /// </summary>
        IWMHeaderInfo3 HeaderInfo3;

        // Aquire WMSDK
        // Creates new instance (file).
        // Can be read using MetadataEditor & HeaderInfo
        public void Open(string fileName)
        {
            WMFSDKFunctions.WMCreateEditor(out MetadataEditor);
            MetadataEditor.Open(fileName);
        }

        // Close metadata editor instance
        public void Close()
        {
            MetadataEditor.Close();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Releasing the editor frees it and any file it still holds open, whether or not
            // Close ran.
            if (disposing && MetadataEditor != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(MetadataEditor);
                MetadataEditor = null;
                HeaderInfo3 = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The editor is already released, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
        
        ~MetaDataReader()
        {
            // Passing false means the finalizer never releases the COM object itself.
            Dispose(false);
        }

        public string GetFieldByName(string attrName)
        {
            // Stays empty for other attribute types, a zero duration, or any exception caught
            // below.
            string av = "";
            try
            {
                //get dword length of value
                ushort dw_stream = 0;
                WMT_ATTR_DATATYPE attrType;
                byte[] pbValue = null;
                ushort dwValueLen = 0;
                HeaderInfo3 = (IWMHeaderInfo3)MetadataEditor;
                // The first call passes a null buffer, so it only fills dwValueLen with the size
                // in bytes. The second call fills an array of exactly that size.
                HeaderInfo3.GetAttributeByName(ref dw_stream, attrName, out attrType, pbValue, ref dwValueLen);
                pbValue = new byte[dwValueLen];
                HeaderInfo3.GetAttributeByName(ref dw_stream, attrName, out attrType, pbValue, ref dwValueLen);


                switch (attrType)
                {
                    case WMT_ATTR_DATATYPE.WMT_TYPE_STRING:
                        av = ConvertAttrToString(pbValue, dwValueLen); break;
                    case WMT_ATTR_DATATYPE.WMT_TYPE_QWORD:
                        // The value is taken as ticks of 100 ns. For example, 12,345,678 gives
                        // "00:00:01.2345678", which is cut at the last period to "00:00:01".
                        UInt64 Duration = BitConverter.ToUInt64(pbValue, 0);
                        if (0 != Duration)
                        {
                            string strDuration;
                            TimeSpan result = new TimeSpan((long)Duration);
                            strDuration = result.ToString();
                            int iLastPeriod = strDuration.LastIndexOf(".");
                            av = strDuration;
                            if (iLastPeriod >= 0)
                                av = strDuration.Substring(0, iLastPeriod);
                        }

                        break;
                }
            }

            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: " + e.Message);
            }
            return av;
        }
        /// <summary>
        /// Example: bytes FF FE 41 00 42 00 00 00 give "AB". The loop reads offsets 2 and 4 and
        /// stops before Length - 2 = 6.
        /// </summary>
        private string ConvertAttrToString(byte[] pbValue, ushort dwValueLen)
        {
            string av = "";
            if (0 == dwValueLen) av = "";
            else if (0xfe == pbValue[0]
                && 0xff == pbValue[1])
            {
                if (4 <= dwValueLen)
                {
                    // Characters are read two bytes at a time after the byte-order mark. The last
                    // two bytes, the terminator, are left out.
                    for (int i = 2; i < pbValue.Length - 2; i += 2)
                    {
                        av += System.BitConverter.ToChar(pbValue, i);
                    }
                }
            }
            else if (0xff == pbValue[0]
                && 0xfe == pbValue[1])
            {
                if (4 <= dwValueLen)
                {
                    for (int i = 2; i < pbValue.Length - 2; i += 2)
                    {
                        av += System.BitConverter.ToChar(pbValue, i);
                    }
                }
            }
            else
            {
                av = "";
                if (2 <= dwValueLen)
                {
                    // With no byte-order mark, reading starts at byte 0 and stops at the first
                    // two-zero-byte character. For example, 41 00 00 00 gives "A".
                    for (int i = 0; i < pbValue.Length - 2; i += 2)
                    {
                        if (0 == pbValue[i] && 0 == pbValue[i + 1])
                        {
                            break;
                        }
                        av += System.BitConverter.ToChar(pbValue, i);
                    }
                }
            }


            return av;
        }
    }
}
