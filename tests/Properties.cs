// The stand-ins read AZURE_STANDIN_ROOT, one setting for the whole process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
