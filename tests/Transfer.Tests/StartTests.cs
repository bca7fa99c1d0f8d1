// Test of the start (stubs/EngineeringSystem): it loads the product's transfer services into the framework context.
using EngineeringSystem;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Transfer;
using Xunit;

namespace Transfer.Tests
{
	// run alone: TransferService2 binds a RuntimeLayer to TransferClient.Instance, whose login prompt the other tests answer
	[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
	[Collection(nameof(StartTests))]
	public sealed class StartTests
	{
		[Fact]
		public void StartLoadsEveryServiceWithItsInterfaces()
		{
			// The context is created apart from Load, so the test can check what Load registered
			// in it.
			UtahContext context = Program.CreateContext();

			List<ILoadable> services = Program.Load(context);

			try
			{
				// The names are sorted, so the order of loading does not matter.
				Assert.Equal(["TransferOnlineAccessService", "TransferService", "TransferService2"], services.Select(service => service.GetType().Name).Order());
				foreach ((Type contract, Type implementation) in new[]
				{
					(typeof(ITransferService), typeof(TransferService)),
					(typeof(ITransferStatus), typeof(TransferService)),
					(typeof(ITransferService2), typeof(TransferService2)),
					(typeof(ITransferStatus2), typeof(TransferService2)),
					(typeof(ITransferOnlineAccessService), typeof(TransferOnlineAccessService))
				})
				{
					// Assert.Same shows that one instance serves both of its interfaces, not one
					// instance per interface.
					Assert.Same(services.Single(service => service.GetType() == implementation), context.GetService(contract));
				}
			}
			finally
			{
				// Detach runs even after a failed assertion, so TransferService2 lets go of
				// TransferClient.Instance before other tests use it.
				services.ForEach(service => service.Detach());
			}
		}
	}
}
