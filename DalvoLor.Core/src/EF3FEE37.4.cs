/*
 * Handlers that take values from nd and index or count values from nb, combine them, and pass the
 * results back to nd through ayi or ayj. Several compute ~a & ~b, which equals ~(a | b), the
 * bitwise NOR of two values, and abv and EE0D4DB4 repeat a step count times.
 */
using System;

public partial class EF3FEE37
{
	void abv()
	{
		var count = nb.bnw();
		// The body runs once before count is first tested.
		do
		{
			var top = nd.AB8F7D24();
			// For low bits 1100 and 1010 the pushed NOR has low bits 0001, with all higher bits
			// set.
			var left = ~nd.AB8F7D24().awe();
			var right = ~top.awe();
			nd.ayi(new ac((int)(left & right)));
			count--;
		}
		while (count != 0);
		var index = nb.bni();
		var value = nd.AB8F7D24();
		nd.ayj(index, value);
		// second is taken before first, so the sum adds the later-taken value to the earlier one.
		var second = nd.AB8F7D24();
		var first = nd.AB8F7D24().awe();
		var last = second.awe();
		nd.ayi(new ac((int)(first + last)));
	}

	void abw()
	{
		var target = nd.AB8F7D24();
		var operand = nd.AB8F7D24();
		BD8E8EB9 item = new md(target.avr(), operand);
		nd.ayi(item.avp());
		var index = nb.A02E3204();
		nd.ayi(new A9281D9C(agz(index)));
	}

	void EE0D4DB4()
	{
		var first = nd.AB8F7D24();
		var second = nd.AB8F7D24();
		nd.ayi(second.awg((Type)first.avr()));
		var count = nb.DC1E683A();
		do
		{
			var index = nb.F49A2C0B();
			first = nd.A7A58D82(index);
			nd.ayi(first.avo());
			count--;
		}
		while (count != 0);
		first = nd.AB8F7D24();
		second = nd.AB8F7D24();
		BD8E8EB9 created = new q(second.avr(), first.awf());
		second = nd.AB8F7D24();
		created.A29ED02B(second);
	}

	void abx()
	{
		var top = nd.AB8F7D24();
		var left = ~nd.AB8F7D24().C5AC4008();
		var right = ~top.C5AC4008();
		BD8E8EB9 combined = new cx((long)(left & right));
		// This combines a third value with combined, giving ~(c | ~(a | b)), and stores it through
		// ayj at -2 rather than ayi.
		right = ~nd.AB8F7D24().C5AC4008();
		left = ~combined.C5AC4008();
		BD8E8EB9 result = new cx((long)(right & left));
		nd.ayj(-2, result);
	}

	void aby()
	{
		var index = nb.bnk();
		nd.ayi(nd.A7A58D82(index).avo());
		index = nb.bnk();
		var local = nd.A7A58D82(index).avo();
		var left = ~nd.AB8F7D24().C5AC4008();
		var right = ~local.C5AC4008();
		nd.ayi(new cx((long)(left & right)));
	}

	void abz()
	{
		var top = nd.AB8F7D24();
		uint value = nd.AB8F7D24().awe();
		int shift = top.awf();
		// Masking with 31 keeps the shift in 0 to 31, so 33 shifts by 1, and the uint shift fills
		// with zeros.
		nd.ayi(new ac((int)(value >> (shift & 31))));
		var operand = nb.bnh();
		nd.ayi(new w(operand));
		var index = nb.boi();
		nd.ayi(nd.A7A58D82(index).avo());
	}

	void B321A494()
	{
		var value = nb.D58404A4();
		nd.ayi(new ac(value));
	}

	void acb()
	{
		var index = nb.bnr();
		nd.ayi(nd.A7A58D82(index).avo());
		index = nb.bnr();
		nd.ayi(nd.A7A58D82(index).avo());
	}

	void acc()
	{
		var index = nb.bnj();
		BD8E8EB9 item = new A9281D9C(agz(index));
		BD8E8EB9 wrapper = new dt(item.avr(), this);
		var value = nd.AB8F7D24();
		wrapper.A29ED02B(value);
	}

	void acd()
	{
		var first = nd.AB8F7D24();
		var second = nd.AB8F7D24();
		var result = second.awg((Type)first.avr());
		var index = nb.CC8CDF0C();
		nd.ayj(index, result);
		// The value returned here is discarded.
		nd.AB8F7D24();
		index = nb.CC8CDF0C();
		nd.ayi(nd.A7A58D82(index).avo());
		var operand = nb.boe();
		nd.ayi(new A9281D9C(agz(operand)));
	}
}
