namespace QUAVIRA.HostApi
{
	using System;

	/// <summary>
	/// One pick-buffer entry. Negative = nothing; the low band is a SceneObjectId. BSP models are
	/// above that so they can't collide with one; the BSP id lives in the middle bits.
	/// </summary>
	public readonly record struct ScenePick(int Value)
	{
		public const int None = -1;

		const int BspModelBit = 0x40000000;
		const int ModelMask = 0xFFFF;
		const int BspShift = 16;
		const int BspMask = 0x3FFF;

		public static int Object(SceneObjectId id) => id.Value;

		/// <summary>
		/// bspId keeps 14 bits and model 16; bspId 2, model 5 gives 0x40020005.
		/// </summary>
		public static int BspModel(int bspId, int model) =>
			BspModelBit | (bspId & BspMask) << BspShift | (model & ModelMask);

		/// <summary>
		/// None sets every bit, so the sign check keeps it from reading as BSP.
		/// </summary>
		public static bool IsBspModel(int pick) => pick >= 0 && (pick & BspModelBit) != 0;

		public static int BspOf(int pick) => (pick >> BspShift) & BspMask;

		public static int ModelOf(int pick) => pick & ModelMask;
	}
}
