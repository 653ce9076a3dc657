/*
 * Two small data carriers: FilePathDto pairs a path with its FileAttributes flags, and HashDto
 * holds one hash text with its algorithm name, both marked with LogItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Attributes;
using Common.Interfaces;

namespace Common.Data
{
    public class FilePathDto
    {
        public String Path { get; set; }
        public FileAttributes Attributes { get; set; }

    }

    public class HashDto: ILogSupported
    {
        [LogItem]
        public String HashTxt { get; set; }
        [LogItem]
        public String HashAlg { get; set; }

        public KeyValuePair<string, string> ToPair()
        {
            // The hash text becomes the pair's Key and the algorithm name its Value.
            return new KeyValuePair<string, string>(HashTxt, HashAlg);
        }
    }
}
