namespace HSFrameWork.Common.Inner
{
	public static class GoolgeProtobufCooker
	{
		// This build has no protobuf code, so there is nothing to bind ahead of time.
		public static void ColdBind()
		{
		}
	}
}
