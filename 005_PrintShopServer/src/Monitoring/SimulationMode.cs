/*
 * Simulation flags; RequestAndResults is Requests | Results, 0x01 | 0x02 = 0x03.
 */
namespace PrintShopServer.Monitoring
{
	public enum SimulationMode : uint
	{
		None = 0x00,
		Requests = 0x01,
		Results = 0x02,
		RequestAndResults = 0x03,
		Upload = 0x04,
	}
}
