// XmlEncryption holds one key for the process, so servers of different data folders run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
