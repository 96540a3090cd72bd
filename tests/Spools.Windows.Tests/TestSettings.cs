// Mounts take machine-wide drive letters (Z first), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
