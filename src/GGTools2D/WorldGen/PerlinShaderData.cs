namespace GGTools2D.WorldGen
{
	/// <summary>
	/// Per-point data for the island inspector's noise preview; the inspector only passes lists of
	/// it through.
	/// </summary>
	public struct PerlinShaderData
	{
	}
}
