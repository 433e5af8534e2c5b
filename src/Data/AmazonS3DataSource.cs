/*
 * Data source that holds a bucket name. Its test returns -1, and both site download and
 * serialization throw NotSupportedException.
 */
using System;
namespace GURU2.Data
{
    public class AmazonS3DataSource : DataSource
    {
        public string Bucket;

        public override int Test()
        {
            return -1;
        }

        public override void DownloadSites()
        {
            throw new NotSupportedException();
        }

        public override void ToStream(System.IO.BinaryWriter bw)
        {
            throw new NotSupportedException();
        }
    }
}
