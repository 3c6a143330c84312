/*
 * Declares a hang-thread delegate and render kinds as single bit values.
 */
using System;

namespace PrintShopServer.PrintShopMail
{
	public delegate System.Exception HangThreadAsync(int seconds);

	public enum RenderType : int
	{
		NULL = 0,
		JPEG = 1,
		PDF = 2,
		Preflight = 4,
		Print = 8,
	}
}
