public partial class EF3FEE37
{
	/// <summary>
	/// Reads a byte operand, wraps it in a w, and uses that object's awf() result as a shift count
	/// for the uint from nd.AB8F7D24().awe(). The shifted value goes to nd.ayi as a new ac.
	/// </summary>
	private void td()
	{
		byte operand = nb.A515C933();
		sbyte key;
		ushort state;
		// The body runs once, because key is set to 0 and the while test on key then fails. With
		// key 0, ~(key / ~key) is -1 and the inner shift term is 0, so state becomes
		// (ushort)224399360, which is 4096.
		do
		{
			key = 0;
			state = (ushort)(-224399360 / ~(key >> (key << 12) / ~(key / ~key)));
		}
		while ((int)key != 0);
		EF3FEE37.BD8E8EB9 shiftItem;
		// The left operand is 0, because key is 0 and 1588542357 % -1 is 0. So whenever the right
		// divisor is nonzero the test holds and shiftItem is a w around operand.
		if ((uint)(1588542357 % ~key) % (uint)~(-1492366190 << (state | -898195522) << 13) == 0)
		{
			shiftItem = new EF3FEE37.w(operand);
		}
		else
		{
			shiftItem = null;
		}
		// These reassignments feed only the mask expression in the final call.
		state = (ushort)(-821010037 - (-2113338056 + -1563644804 * state));
		key = (sbyte)(-86339512 ^ key);
		EF3FEE37.BD8E8EB9 shiftSource = shiftItem;
		// The order is fixed: the nd value is fetched first, then awf() is taken from the wrapped
		// operand.
		uint value = nd.AB8F7D24().awe();
		int shift = shiftSource.awf();
		// Casting value to int and shifting with >>> makes the shift logical, so zeros fill the
		// high bits whatever the sign. C# also masks an int shift count to its low 5 bits, on top
		// of the & expression.
		nd.ayi(new EF3FEE37.ac((int)value >>> (shift & (25 ^ ~(146 << (85665706 % state | key)) / (682117049 >>> (int)(1359244942u / (uint)key))))));
	}

	/// <summary>
	/// Runs a step-driven loop in which state and key arithmetic choose the next case. The cases
	/// that touch data read operands through nb, take values from nd.AB8F7D24(), shift and add
	/// them, and hand the results to nd.ayi.
	/// </summary>
	private void te()
	{
		byte operand = default(byte);
		uint left = default(uint);
		int shift = default(int);
		uint right = default(uint);
		short state = default(short);
		short index = default(short);
		EF3FEE37.BD8E8EB9 shiftSource = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 shifted = default(EF3FEE37.BD8E8EB9);
		int key = 0;
		// ~0 is -1, so key starts as -1050419239. Later steps rework key and state together.
		key = 1050419239 / ~key;
		int step = 0;
		// Each pass runs the case named by step. A step value with no case of its own falls to
		// default and returns.
		while (true)
		{
			switch (step)
			{
			case 0:
				// Here operand comes from key arithmetic rather than from nb. Case 12 later
				// replaces it with a byte read through nb.FE31DF97().
				operand = (byte)((sbyte)(-176030384 + key) - 10);
				step = 1;
				break;
			case 1:
				state = (short)((934667809 ^ (key ^ -754169853) * key) >> 21);
				if (-state <= key % 604531601 >> (-1568052550 | key) - 1914687068)
				{
					step = 14;
					break;
				}
				step = 2;
				break;
			case 2:
				key = 1267111662 * key;
				state = (short)(key & -821897291);
				if (-268231252 / key << (int)((uint)state / (uint)(state * (key >>> state))) <= ((state + state ^ state) >>> 24 ^ -574885953))
				{
					step = 6;
					break;
				}
				state = (short)((1507377404 >> (-1011998575 >> key)) + 20880);
				step = 3;
				break;
			case 3:
				// This is the hub: state modulo 8 picks the next case, and remainder 0 leads to
				// case 17.
				switch ((uint)state % 8u)
				{
				case 1:
					step = 5;
					break;
				case 2:
					step = 7;
					break;
				case 3:
					step = 9;
					break;
				case 4:
					step = 10;
					break;
				case 5:
					step = 12;
					break;
				case 6:
					step = 13;
					break;
				case 7:
					step = 16;
					break;
				default:
					step = 17;
					break;
				}
				break;
			case 17:
				state = (short)((state >> key) * state ^ 16820);
				// shiftSource has to be built here before case 5 calls awf() on it; until then it
				// holds its default null.
				shiftSource = new EF3FEE37.w(operand);
				step = 4;
				break;
			case 4:
				if ((int)(652560215u % (uint)((state | 439323574 >>> key) << state)) < (key % -1625273043 * 983863428 >>> (int)(4095716534u % (uint)(1756219021 + state))) - 1528447651)
				{
					step = 2;
					break;
				}
				key = state | -6;
				if ((uint)(-1774491852 >> (int)((uint)key / (uint)state)) < (uint)(key - 1430663396))
				{
					step = 4;
					break;
				}
				state = (short)((state ^ 52) - -13089);
				step = 3;
				break;
			case 5:
				state = (short)(-1764993387 + (-2126813561 * (key >>> 23) + (state ^ (1940010758 | ~key))));
				// left and shift are captured together so that case 7 can form the shifted value
				// from them.
				left = nd.AB8F7D24().awe();
				shift = shiftSource.awf();
				step = 6;
				break;
			case 6:
				if ((-487694670 & key) == 0)
				{
					step = 4;
					break;
				}
				if ((ushort)((uint)key / (uint)(state / state)) == key)
				{
					step = 1;
					break;
				}
				key = -(state / -2096509046) - ((state ^ -725677516 + key) + (int)((uint)state / (uint)~(27522717 == state ? 1 : 0)));
				state = (short)(((byte)(key + 1047843508) | ~key) - -725668203);
				step = 3;
				break;
			case 7:
				state = (short)(key * ((int)((uint)key / 3053699585u) + (key + key)) / (1778995355 >> -state << 0) + 16753);
				// (byte)key is at most 255, so dividing it by 2426064440u gives 0. Because + binds
				// tighter than &, the count is shift & (31 + 0), that is, shift & 31.
				shifted = new EF3FEE37.ac((int)left >>> (shift & 31 + (int)((byte)key / 2426064440u)));
				state = (short)(state + 1192035375);
				if ((uint)(key >>> (state | 977051444) - -956222710) > 1677779235u % (uint)(-(2535232692u > (uint)state / (uint)key ? 1 : 0)))
				{
					step = 1;
					break;
				}
				step = 8;
				break;
			case 8:
				state = (short)((817760166 >> 2079969955 - (key - -1565991107)) / key);
				if (346036031 >>> state >>> (key & -1204775123 & key) == 0)
				{
					step = 0;
					break;
				}
				state = (short)(key + state + 6 - 725630829);
				step = 3;
				break;
			case 9:
				state = (short)((ushort)((sbyte)state + key) ^ -2044421720 ^ -2044449499);
				// left is fetched again and right comes from the ac built in case 7, so case 11
				// adds the new nd value to the shifted one.
				left = nd.AB8F7D24().awe();
				right = shifted.awe();
				// Masking with 1 leaves state at 0 or 1, so state << 14 in the test below is 0 or
				// 16384.
				state &= 1;
				if ((state << 14) % ((-861021168 >> key) * (-1212875382 >> state) & ~key + (int)(3330655275u / (uint)key)) != 0)
				{
					step = 15;
					break;
				}
				state = (short)((byte)state / ~((uint)state % (uint)~(state % key)) ^ 16812u);
				step = 3;
				break;
			case 10:
				state = (short)(((byte)(state | state) | (state ^ -645560044 | 663021603 - key)) - -37356611);
				step = 11;
				break;
			case 11:
				// The sum is taken in uint and wraps modulo 2^32 before the cast to int.
				nd.ayi(new EF3FEE37.ac((int)(left + right)));
				key = 370341786 * (313279008 << (int)((uint)key / (uint)~state));
				if ((uint)(state ^ -1668017729) <= (uint)(1378795846 >>> (state % 1293529601 < key ? 1 : 0)))
				{
					step = 6;
					break;
				}
				state = (short)(key * 1407999641 - 144252339);
				step = 3;
				break;
			case 12:
				state = (short)(1125445949 % ((key | 1143157692) + state) - 415563974);
				operand = nb.FE31DF97();
				state = (short)((813768632 ^ key) + 450010150);
				step = 3;
				break;
			case 13:
				state = (short)(2066253371 / ~(state / key) >>> (int)((uint)state / 2013462528u) ^ 2066253385);
				// A w around the current operand goes to nd.ayi; operand holds the case 0 value or
				// the byte from case 12, whichever was assigned last.
				nd.ayi(new EF3FEE37.w(operand));
				step = 14;
				break;
			case 14:
				// The index read here is used by case 15 to look up nd.A7A58D82(index), and its
				// avo() result goes to nd.ayi.
				index = nb.bns();
				step = 15;
				break;
			case 15:
				nd.ayi(nd.A7A58D82(index).avo());
				if ((-130769635 ^ state) < -140421214 / state)
				{
					step = 8;
					break;
				}
				state = (short)(228733486u % (uint)~(1529795875u > (uint)(key + -844968411) ? 1 : 0) - 228701095u);
				step = 3;
				break;
			default:
				return;
			}
		}
	}

	/// <summary>
	/// Adds two values from nd.AB8F7D24(), hands the sum to nd.ayi, then reads an index through
	/// nb.bnk() and hands the avo() result of nd.A7A58D82(index) to nd.ayi.
	/// </summary>
	private void B08ADA32()
	{
		// The first call's result is held in top and becomes right, so the second call supplies
		// left. For addition the order does not change the sum.
		EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
		uint left = nd.AB8F7D24().awe();
		uint right = top.awe();
		EF3FEE37.BD8E8EB9 local = default(EF3FEE37.BD8E8EB9);
		short seed = 3994;
		short index;
		// With seed 3994, ~seed is -3995, seed >> 28 is 0 and seed / seed is 1, so the right side
		// is 16408 - 1994159481 = -1994143073. -3995 is greater, so the block runs and local is
		// set before avo() is called below it.
		if (~seed > 16408 + (-1994159481 - (seed >> 28 << (int)((uint)seed / (uint)seed))))
		{
			// uint addition wraps: 0xFFFFFFFF + 1 gives 0.
			nd.ayi(new EF3FEE37.ac((int)(left + right)));
			index = nb.bnk();
			local = nd.A7A58D82(index);
		}
		nd.ayi(local.avo());
	}

	/// <summary>
	/// Runs a loop steered by state % 11 that complements pairs of uint values and combines them
	/// with &amp; and |. It reads a counter and indices through nb and hands avo() results of
	/// nd.A7A58D82 to nd.ayi. On exit it hands the last left &amp; right to nd.ayi.
	/// </summary>
	private void tf()
	{
		uint left = default(uint);
		uint right = default(uint);
		short index = default(short);
		sbyte key = default(sbyte);
		EF3FEE37.BD8E8EB9 local = default(EF3FEE37.BD8E8EB9);
		byte counter = default(byte);
		EF3FEE37.BD8E8EB9 combined = default(EF3FEE37.BD8E8EB9);
		ushort state = 50795;
		state = (ushort)((601708588 | state) + -601697111);
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				// Remainder 0 goes to case 1; each other remainder maps to one case.
				switch (state % 11u)
				{
				case 1:
					step = 2;
					break;
				case 2:
					step = 3;
					break;
				case 3:
					step = 5;
					break;
				case 4:
					step = 7;
					break;
				case 5:
					step = 9;
					break;
				case 6:
					step = 10;
					break;
				case 7:
					step = 13;
					break;
				case 8:
					step = 15;
					break;
				case 9:
					step = 17;
					break;
				case 10:
					step = 18;
					break;
				default:
					step = 1;
					break;
				}
				break;
			case 1:
			{
				state = (ushort)(335665783 + (state / state * -1811571171 & (state + -938748102) / (int)~(state / 3669757442u)) / ~((int)(state / (uint)(-1238891869 & state)) >> 22));
				EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
				// ~a & ~b equals ~(a | b) by De Morgan's law, so the ac built in case 2 holds the
				// complement of the two values ored.
				left = ~nd.AB8F7D24().awe();
				right = ~top.awe();
				state = (ushort)((-1358107212 ^ state) + 1358198722);
				step = 0;
				break;
			}
			case 2:
				state = (ushort)((-1910723168 >>> state + -242016725) - 531295);
				nd.ayi(new EF3FEE37.ac((int)(left & right)));
				if ((state * -2036227066 | (state << 12) * -117332680) >> 0 != (byte)state)
				{
					step = 4;
					break;
				}
				state = (ushort)(-(state << ((-897172807 > state ? 1 : 0) ^ state)));
				state = (ushort)((-~state | 1797795631 + (state >>> state)) + -1797791979);
				step = 0;
				break;
			case 3:
				state = (ushort)(413709707u + (state - ((uint)state / (uint)state | 413711766u) & 4294967282u));
				step = 4;
				break;
			case 4:
				state = (ushort)((state - state | (int)((uint)(-state) % 579542555u)) << (~(state > state ? 1 : 0) ^ -2071475406));
				if ((int)(2994951571u ^ (uint)(state % 664033303) % 1973446539u) % ~(state & (state == state ? 1 : 0)) > (int)(1268836237u * (2115091605u % (uint)~state) % 2349746454u))
				{
					step = 12;
					break;
				}
				state = (ushort)(39207 + (int)((uint)(state % ~state) % 2543786046u) / 8218 * (state % ~state));
				step = 0;
				break;
			case 5:
				state = (ushort)(35829799 + (-593999983 | -(int)((uint)(45792690 | state) % ~((uint)state % (uint)state))));
				// counter is read once. Case 11 lowers it, and case 12 sends control back to case
				// 6 while it is nonzero, so case 6 may read several indices through nb.F49A2C0B().
				counter = nb.DC1E683A();
				step = 6;
				break;
			case 6:
				key = (sbyte)((state - state) * state);
				index = nb.F49A2C0B();
				key = (sbyte)(~(key / ~state) + -575915342 / (-483366627 + state));
				state = (ushort)(361897497u % (uint)(key << state | 531887122 ^ key) - 361891608u);
				step = 0;
				break;
			case 7:
				state = (ushort)((int)((uint)key / (uint)~key % (uint)~((uint)(-state) < (uint)key ? 1 : 0)) * (~state | ((uint)(state >>> key) < (uint)(state >> 29) ? 1 : 0)));
				step = 8;
				break;
			case 8:
				local = nd.A7A58D82(index);
				state = (ushort)((int)((uint)key % 264713217u) & -(key - -23743345));
				if ((-333036151 + key | state + state) == (state | 1543493630))
				{
					step = 14;
					break;
				}
				state = (ushort)(~(-1090306768 >> state) & 2145542397 ^ 1088468954);
				step = 0;
				break;
			case 9:
				state = (ushort)((byte)((uint)((uint)state < (uint)state ? 1 : 0) / 2852339997u) >>> ~key);
				nd.ayi(local.avo());
				key = (sbyte)(key & 916562309);
				state = (ushort)(-335217757 % ~(-state / ~state) ^ 14614);
				step = 0;
				break;
			case 10:
				state = (ushort)(-886133709 ^ -886133709 >>> (key << (1129284883 << key)));
				step = 11;
				break;
			case 11:
				// The amount subtracted is computed from key and state, and byte arithmetic wraps,
				// so going below 0 continues from 255 instead of stopping.
				counter = (byte)(counter - ((uint)(key >> ~state) + (370404028u / (uint)~(key / ~key) | (uint)(key & 1703028387 | state)) + 1u));
				step = 12;
				break;
			case 12:
				// Only a counter of exactly 0 leaves this inner loop for the hub.
				if (counter != 0)
				{
					step = 6;
					break;
				}
				state = (ushort)(21u % (uint)~state ^ state);
				state = (ushort)(30895 + ((-32206 > (state & state) ? 1 : 0) + 212 % state % -1));
				step = 0;
				break;
			case 13:
			{
				state = (ushort)(-30874 + (state - 0));
				EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
				right = ~nd.AB8F7D24().awe();
				left = ~top.awe();
				step = 14;
				break;
			}
			case 14:
				if ((uint)(key + 985044144) < (3013082676u & (uint)(state << 7) / 2256775315u))
				{
					step = 11;
					break;
				}
				if (~~(key << state) >> 1 != 0)
				{
					step = 4;
					break;
				}
				state = (ushort)(-198698479 >> -1069579470 + (key >> key));
				if (~(-1954461398 - (1914792208 - key) << 24) > (((uint)key > 1948140179u ? 1 : 0) & -(state ^ -2103579597) & state >>> 26))
				{
					step = 6;
					break;
				}
				state = (ushort)(-1740827246 % (state >>> key) % ~(key >>> key * state) - -27024);
				step = 0;
				break;
			case 15:
				state = (ushort)(state / ~(state < 2309949741u ? 1 : 0) + 78290);
				// right | left of complemented values equals ~(a & b) for the two originals.
				combined = new EF3FEE37.ac((int)(right | left));
				step = 16;
				break;
			case 16:
				key = (sbyte)(1774189608u % (uint)(state - 1335090587));
				state = (ushort)(2569514936u + 2879619487u / (uint)((byte)state & key));
				if ((key | -725770603) == -(-state >>> 1))
				{
					step = 4;
					break;
				}
				step = 0;
				break;
			case 17:
				// The next nd value and combined are both complemented again before the final & in
				// the default case.
				left = ~nd.AB8F7D24().awe();
				right = ~combined.awe();
				if (-(short)(key >> key * 2050083114) != 0)
				{
					step = 16;
					break;
				}
				state = (ushort)((state ^ 1657224224) - 1657215796);
				step = 0;
				break;
			default:
				// The default case ands the latest complemented pair and returns. After case 17
				// this is ~x & ~combined, which is ~(x | combined).
				nd.ayi(new EF3FEE37.ac((int)(left & right)));
				return;
			}
		}
	}

	/// <summary>
	/// Complements two nd values before the loop. The loop then ors them into combined, adds,
	/// fetches nd.A7A58D82(index).avo() and ors complemented values, handing each new ac to nd.ayi.
	/// It returns from case 4 or from the default case.
	/// </summary>
	private void D22A7009()
	{
		sbyte mask = default(sbyte);
		short index = default(short);
		EF3FEE37.BD8E8EB9 local = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 value = default(EF3FEE37.BD8E8EB9);
		// top is fetched first and ends up as right; left comes from the second call.
		EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
		short seed = 0;
		uint left = ~nd.AB8F7D24().awe();
		short state = 0;
		uint right = ~top.awe();
		sbyte key = 0;
		EF3FEE37.BD8E8EB9 combined = default(EF3FEE37.BD8E8EB9);
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				// After each visit to case 0, case 1 starts from seed 7406; case 8 is the other
				// place that sets seed.
				seed = 7406;
				step = 1;
				break;
			case 1:
				state = (short)((uint)((0 ^ seed) % (-727405290 >> seed)) % (uint)~((uint)seed > (uint)(1 ^ seed) ? 1 : 0));
				if ((uint)(seed ^ -46404206 % (int)(2553163569u / (uint)(seed + state))) <= (uint)(seed * (seed * -5749611) * (-1650680807 << (ushort)(312625419 & seed))))
				{
					step = 0;
					break;
				}
				// ~a | ~b equals ~(a & b), so combined holds the complement of the two values
				// anded.
				combined = new EF3FEE37.ac((int)(left | right));
				step = 2;
				break;
			case 2:
				key = (sbyte)((uint)(seed / 344500383 >> (int)(2243663328u / (uint)(seed * seed))) % (uint)(seed - 1896709807));
				state = (short)((uint)((-1944772853 == key ? 1 : 0) * 151078920) % (uint)state);
				step = 3;
				break;
			case 3:
				// state modulo 7 picks the next case, and remainder 0 leads to case 4.
				switch ((uint)state % 7u)
				{
				case 1:
					step = 5;
					break;
				case 2:
					step = 6;
					break;
				case 3:
					step = 7;
					break;
				case 4:
					step = 9;
					break;
				case 5:
					step = 11;
					break;
				case 6:
					step = 12;
					break;
				default:
					step = 4;
					break;
				}
				break;
			case 4:
				left = nd.AB8F7D24().awe();
				// right comes from combined, which case 1 has to have built. The comparison below
				// can return from the method at this point.
				right = combined.awe();
				if ((uint)~(key << (state << 26)) < (uint)((int)(3993496972u / (uint)(key - 217537180)) + 347172152 / seed))
				{
					return;
				}
				state = (short)(386092565 ^ -1623235932 & -(key + -398706662 + (state + key)));
				step = 3;
				break;
			case 5:
				state = (short)(~-state - 3248);
				nd.ayi(new EF3FEE37.ac((int)(left + right)));
				// step is set to 3 before the inner loop. A break inside the do-while leaves only
				// that loop, so a step of 1 or 0 survives it. The check on step == 3 below adjusts
				// state only when neither branch fired.
				step = 3;
				do
				{
					key = (sbyte)((key * key & (key ^ 1320147252)) - key);
					if ((2384764806u + (uint)key % 2855773092u ^ (uint)((uint)seed < 2819819436u ? 1 : 0)) <= (uint)key % (uint)(1932236698 << seed ^ (state | seed) >> seed))
					{
						step = 1;
						break;
					}
					if (((uint)state > (uint)state ? 1 : 0) >= (int)(~((uint)(key * 880873786) % (uint)~state) - 3903392154u))
					{
						step = 0;
						break;
					}
					// index and mask are derived from key here, and case 6 passes that index to
					// nd.A7A58D82.
					index = (short)(57265532 - key ^ 57225859);
					mask = (sbyte)(~(state | key) >> -key);
				}
				while ((94301109u % (uint)~state / (uint)(seed | mask) >> -mask) % (uint)(-2002008684 - mask) > (uint)((byte)mask << (int)((uint)key / (uint)(key - -452715123) % 497874966u)));
				if (step == 3)
				{
					state = (short)(3600 + (1211880452 | key) * key / ~-key);
				}
				break;
			case 6:
				local = nd.A7A58D82(index);
				do
				{
					// The body copies mask, widened through ushort, into state and repeats while
					// the test holds.
					state = (short)(ushort)mask;
				}
				while (state * (-70652995 * key) < ((state == 604300824 - mask ? 1 : 0) ^ -2143927135));
				step = 3;
				break;
			case 7:
				value = local.avo();
				if (state > (key ^ 1713167104))
				{
					step = 10;
					break;
				}
				step = 8;
				break;
			case 8:
				if ((uint)(0 << (int)((uint)mask / (uint)mask) - key) >= (uint)(480421170 >>> mask << (int)((uint)(1134118818 & mask) % 1846423563u) ^ seed))
				{
					step = 2;
					break;
				}
				seed = key;
				state = (short)(9655 + (859760575 % state - (534527839 >>> (-300089420 | (int)((uint)seed % (uint)mask)))));
				step = 3;
				break;
			case 9:
				state = (short)((((uint)seed % 1200713144u == 2259047610u ? 1 : 0) >>> (int)((uint)(-2043422304 << key) / (uint)~state) >>> key) - 1);
				step = 10;
				break;
			case 10:
				right = ~nd.AB8F7D24().awe();
				// value has to come from case 7 before this step. right is the complemented nd
				// value and left is the complemented loaded value.
				left = ~value.awe();
				mask = (sbyte)((sbyte)(state - mask / 289028613) / mask);
				if ((state < (key + (int)((uint)seed % 1177432488u)) % 2003162364 ? 1 : 0) >= ((int)(1570611754u % (uint)~seed) >> 30) / ~key + (538073088 | mask))
				{
					step = 8;
					break;
				}
				state = (short)(((seed >> 10) % ~seed << ((uint)(~state / 1) < 658351860u ? 1 : 0)) - -12164);
				step = 3;
				break;
			case 11:
				state = (short)((-7916 | key) - -7915);
				// right | left of complemented values gives ~(a & b) for the two originals.
				nd.ayi(new EF3FEE37.ac((int)(right | left)));
				if (1864421025 * key != 0)
				{
					step = 1;
					break;
				}
				state = (short)(4294936432u ^ (uint)(mask ^ state) % (uint)~-(state ^ state));
				step = 3;
				break;
			default:
				// state is reassigned just before the method returns.
				state = (short)((key >> 14 >>> state) / ~seed + (mask - (1042568115 >>> state)) ^ 63631);
				return;
			}
		}
	}

	/// <summary>
	/// Reads an index through nb.bnr(), loads nd.A7A58D82(index), and combines its avo() with nd
	/// values through complement, or and add. It stores a result with nd.ayj(index, target), reads
	/// an int through nb.FE909C2D(), and hands A9281D9C(agz(argument)) to nd.ayi.
	/// </summary>
	private void tg()
	{
		short index = default(short);
		EF3FEE37.BD8E8EB9 target = default(EF3FEE37.BD8E8EB9);
		byte salt = default(byte);
		uint left = default(uint);
		uint right = default(uint);
		sbyte key = default(sbyte);
		int argument = default(int);
		EF3FEE37.BD8E8EB9 value = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 combined = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 sum = default(EF3FEE37.BD8E8EB9);
		byte state = 227;
		// (byte)(-227) is 29 and 227 % 227 is 0. Subtracting 4294967145u wraps to adding 151, so
		// state starts at 180, and 180 % 10 = 0 sends the first pass to case 1.
		state = (byte)((byte)(-state) - (uint)(state % state << 24) / state - 4294967145u);
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				// Remainder 9 returns from the method, and remainder 0 goes to case 1.
				switch (state % 10u)
				{
				case 1:
					step = 3;
					break;
				case 2:
					step = 5;
					break;
				case 3:
					step = 7;
					break;
				case 4:
					step = 10;
					break;
				case 5:
					step = 15;
					break;
				case 6:
					step = 16;
					break;
				case 7:
					step = 17;
					break;
				case 8:
					step = 19;
					break;
				case 9:
					return;
				default:
					step = 1;
					break;
				}
				break;
			case 1:
				// From 180 the shift count is 180 & 31 = 20, 1286139343 >> 20 is 1226, and 1226 ^
				// 1065 is 227, so state is 227 on entering case 2.
				state = (byte)(state + 1286139163 >> state ^ 1065);
				step = 2;
				break;
			case 2:
				index = nb.bnr();
				key = (sbyte)((state & -946877283) >>> (state << 0));
				state = (byte)(674312124 + key - 674312019);
				step = 0;
				break;
			case 3:
				state = (byte)((byte)(0u ^ (uint)key % (uint)(key ^ -147739254)) ^ 243);
				target = nd.A7A58D82(index);
				step = 4;
				break;
			case 4:
				state = (byte)(-534673260 | -((int)(3137770901u / (uint)key) + key));
				if (((int)(4163176469u * ((uint)key % (uint)(state | key))) | key / (state + key)) > ~((uint)(state - -key) > (uint)(key / -1104849358) ? 1 : 0))
				{
					step = 13;
					break;
				}
				state = (byte)(key - -116);
				step = 0;
				break;
			case 5:
				state = (byte)((-(254532356 - key) >>> (998518322 << state) | -913157718) - -103385833);
				step = 6;
				break;
			case 6:
				value = target.avo();
				// salt is derived from state. Later code uses salt only in control tests and in
				// key, salt and state arithmetic, never in a value handed to nd.
				salt = (byte)(-5570 % (state & state));
				state = (byte)(1645784747 - key);
				state = (byte)(173 + ((0 ^ state) >> key >> (1402146344 >> 1864824105 - salt ^ (key ^ -184117329))));
				step = 0;
				break;
			case 7:
				state = (byte)(((uint)key % 3750542389u >> salt) + 155u);
				left = ~nd.AB8F7D24().awe();
				right = ~value.awe();
				step = 8;
				break;
			case 8:
				if (state >>> ~salt * -74026989 != 0)
				{
					step = 4;
					break;
				}
				step = 9;
				break;
			case 9:
				if ((state | -1860825460) == (state & -507686003))
				{
					step = 2;
					break;
				}
				if ((int)(3998477006u % ~((uint)(key == key ? 1 : 0) / (uint)(-state ^ 0))) > salt + 734)
				{
					step = 18;
					break;
				}
				state = (byte)((key % -1212413158 >>> 22 & -1013295055) + 184);
				step = 0;
				break;
			case 10:
				state = (byte)((uint)(key >>> 27) % ~(salt / 1496622106u) + 155u);
				// ~a | ~b gives ~(a & b) for the loaded value and the nd value.
				combined = new EF3FEE37.ac((int)(left | right));
				step = 11;
				break;
			case 11:
				state = (byte)((state & salt ^ 193587482) % ~((state == -46812747 ? 1 : 0) - (state - state)));
				step = 12;
				break;
			case 12:
				if (state - (state / 1831645359 - salt) >> state - -267467742 * (244049161 > salt ? 1 : 0) != 0)
				{
					step = 8;
					break;
				}
				left = nd.AB8F7D24().awe();
				right = combined.awe();
				key = (sbyte)(key - 683320068);
				if ((~salt % 1551481955 < salt >>> 22 ? 1 : 0) >> state <= -762925919 << salt << 6)
				{
					step = 11;
					break;
				}
				step = 13;
				break;
			case 13:
				if (-(925066388 - state + 1804396044) <= (state & 727534765))
				{
					step = 8;
					break;
				}
				step = 14;
				break;
			case 14:
				// sum adds the next nd value to combined, wrapping in uint.
				sum = new EF3FEE37.ac((int)(left + right));
				key = (sbyte)(salt >>> 5 + (key >>> state));
				state = (byte)(25 ^ state / salt);
				step = 0;
				break;
			case 15:
				state = (byte)(1481187077 ^ -(-1481187143 | salt));
				index = nb.bnr();
				salt = (byte)(((1402011650 ^ (state > state ? 1 : 0)) >> salt) - salt);
				if ((1 | salt) % (int)~((uint)~(1252084365 << salt) / (uint)~key) <= (1141610547 | -325427292 >> key + -216258888) * (3 ^ salt * key))
				{
					step = 14;
					break;
				}
				state = (byte)(1354924519 + (state | (-1358867430 | key | -1606648145)));
				step = 0;
				break;
			case 16:
				state = (byte)(0 * state);
				// target is replaced by sum, so if case 16 runs first, case 18 stores the computed
				// value rather than the loaded one.
				target = sum;
				state = (byte)(847183437u - (uint)state / (uint)salt - 847183300u);
				step = 0;
				break;
			case 17:
				state = (byte)(-252564778 * key);
				step = 18;
				break;
			case 18:
				// nd.ayj receives the index read in case 2 or 15, the same index used for the
				// lookup in case 3.
				nd.ayj(index, target);
				argument = nb.FE909C2D();
				if ((ushort)((1 | salt * 1052329484) / (-890265276 >> 1756529565 - state)) == 0)
				{
					step = 6;
					break;
				}
				state = (byte)(48 ^ (salt == 1587949738 ? 1 : 0) >> 12);
				step = 0;
				break;
			default:
				state = (byte)(salt / 2005905850);
				// argument comes from case 18, so agz receives the int read there.
				nd.ayi(new EF3FEE37.A9281D9C(agz(argument)));
				if ((state >> 1 | (730207653 - salt) / -1490602077) != 0)
				{
					step = 13;
					break;
				}
				state = (byte)(-972568130 + (salt + 621379608) + 351188547);
				step = 0;
				break;
			}
		}
	}

	/// <summary>
	/// Takes two values from nd.AB8F7D24(), the first into second and the next into first, and
	/// hands ac.A9971B1A(first, second) to nd.ayi.
	/// </summary>
	private void ti()
	{
		EF3FEE37.BD8E8EB9 first = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 second = default(EF3FEE37.BD8E8EB9);
		byte state = 62;
		// & binds tighter than ^. 1882482693 % 62 is 5 and -62 & 5 is 0, so state becomes 180.
		// Since 180 % 4 = 0, control goes to case 1 and then to case 2.
		state = (byte)(180 ^ -state & (int)(1882482693u % state));
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				// Remainder 3 returns from the method.
				switch (state % 4u)
				{
				case 1:
					step = 3;
					break;
				case 2:
					step = 4;
					break;
				case 3:
					return;
				default:
					step = 1;
					break;
				}
				break;
			case 1:
				state = (byte)((state | -407080770) ^ -407080832);
				step = 2;
				break;
			case 2:
				// second is fetched before first, so the arguments to A9971B1A are in reverse
				// fetch order.
				second = nd.AB8F7D24();
				state = (byte)((int)(state / (uint)(state % -8641)) < (ushort)(state | state) ? 1 : 0);
				step = 0;
				break;
			case 3:
				first = nd.AB8F7D24();
				state = (byte)(705984667 + (state ^ state) >>> (int)((uint)(~state - -1381623155) % state));
				if (!((uint)((uint)state > (uint)state | state < -2036126932 ? 1 : 0) < (uint)(state - 182 << -417102563 - (int)(2846656027u % state))))
				{
					return;
				}
				state = (byte)(~(state + state) % (25469986 >> (int)(3131038869u / (uint)(553800363 >>> state))) - -461);
				step = 0;
				break;
			default:
				state = (byte)(13 ^ state);
				nd.ayi(EF3FEE37.ac.A9971B1A(first, second));
				if (((uint)((~state << (-1573935101 >>> state)) % 1371089410) < (uint)(1897088779 & state) ? 1 : 0) == ~((int)(3031887924u % state | state) % ~(state >> 30)))
				{
					step = 2;
					break;
				}
				step = 0;
				break;
			}
		}
	}

	/// <summary>
	/// First hands ~a &amp; ~b for two nd values to nd.ayi. A loop then reads indices through
	/// nb.boi() and hands nd.A7A58D82(index).avo() to nd.ayi. It ends by handing ~x | ~value to
	/// nd.ayi.
	/// </summary>
	private void D026CFAB()
	{
		sbyte shift = default(sbyte);
		short mix = default(short);
		uint bits = default(uint);
		short index = default(short);
		EF3FEE37.BD8E8EB9 local = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 value = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
		uint left = ~nd.AB8F7D24().awe();
		uint right = ~top.awe();
		// This ac is handed over before the loop starts, whatever the loop does afterwards.
		nd.ayi(new EF3FEE37.ac((int)(left & right)));
		ushort state = 11872;
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				// 11872 is 7 × 1696, so the first pass has remainder 0 and goes to case 1.
				switch (state % 7u)
				{
				case 1:
					step = 2;
					break;
				case 2:
					step = 3;
					break;
				case 3:
					step = 4;
					break;
				case 4:
					step = 6;
					break;
				case 5:
					step = 7;
					break;
				case 6:
					step = 9;
					break;
				default:
					step = 1;
					break;
				}
				break;
			case 1:
				do
				{
					// The do-while always reads at least one index, and repeats the read while the
					// mix test is zero.
					index = nb.boi();
					mix = (short)(-240847437 % state < ((state + state) % 817436461 | -1767011191) ? 1 : 0);
				}
				while (mix + (state >> mix * mix >> 1) == 0);
				state = (ushort)(state + 1613618967 - 1613622368);
				step = 0;
				break;
			case 2:
				state = (ushort)(2787789219u * ((uint)(109888000 ^ state) % (uint)~((int)((uint)mix % state) + 589497511 % ~mix)) + 2076444603u);
				local = nd.A7A58D82(index);
				nd.ayi(local.avo());
				mix = (short)(858391996 / (-1833220693 >>> state) - (state | mix));
				if (~(state / (uint)(-989286989 << state + mix)) == 0u)
				{
					step = 1;
					break;
				}
				state = (ushort)((uint)(863036027 << (int)((uint)state % (uint)state)) % 2754203148u - 862987368u);
				step = 0;
				break;
			case 3:
				state = (ushort)(1933933403 + state ^ 1933973262);
				index = nb.boi();
				if ((byte)(mix % -1489147635) >> 18 >>> 1311874848 / (state << mix) != 0)
				{
					step = 5;
					break;
				}
				state = (ushort)(934 + state);
				step = 0;
				break;
			case 4:
				state = (ushort)(11871 + (mix % state >>> ~mix) % (state >>> state));
				local = nd.A7A58D82(index);
				step = 5;
				break;
			case 5:
				// bits takes mix reinterpreted as uint. It feeds only the shift and state
				// arithmetic that follows.
				bits = (uint)mix;
				state = (ushort)(-837561569 * ~mix ^ 155880997);
				step = 0;
				break;
			case 6:
				// local has to be set in case 2 or case 4 before this step.
				value = local.avo();
				shift = (sbyte)(-(int)(bits | 1392994235u));
				state = (ushort)(bits + bits + 4189271585u - 4189233871u);
				step = 0;
				break;
			case 7:
				state = (ushort)(~((int)(bits >> 12) | shift * (shift * -1306968776)) + 930098782);
				step = 8;
				break;
			case 8:
				left = ~nd.AB8F7D24().awe();
				right = ~value.awe();
				bits = (uint)(-(state % ((int)(3233161747u % bits) - shift)));
				state = (ushort)((sbyte)(state ^ 691820939) - -24891);
				step = 0;
				break;
			default:
				state = (ushort)(11872u + state / ((uint)(mix | -314886356) % (uint)mix | bits));
				// left and right come from case 8. If case 8 never ran, they keep the complemented
				// values from the method start.
				nd.ayi(new EF3FEE37.ac((int)(left | right)));
				return;
			}
		}
	}

	/// <summary>
	/// Reads an index through nb.bni() and a value from nd.AB8F7D24(), and stores the value with
	/// nd.ayj(index, value). It then reads a byte through nb.bnw() and hands
	/// C4A147AE((sbyte)operand) to nd.ayi. Remainder 4 in the hub returns from the method.
	/// </summary>
	private void C325D6A7()
	{
		short index = default(short);
		EF3FEE37.BD8E8EB9 value = default(EF3FEE37.BD8E8EB9);
		byte operand = default(byte);
		// As a uint this is 2295803875, whose remainder modulo 5 is 0, so the first pass goes to
		// case 1.
		int state = -1999163421;
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				switch ((uint)state % 5u)
				{
				case 1:
					step = 2;
					break;
				case 2:
					step = 3;
					break;
				case 3:
					step = 5;
					break;
				case 4:
					state = -2 ^ ~(state % -1426001605 / (state << 16) < -315316956 ? 1 : 0);
					return;
				default:
					step = 1;
					break;
				}
				break;
			case 1:
				index = nb.bni();
				value = nd.AB8F7D24();
				// state grows by 1 only when -871603454 > ~state.
				state += (-871603454 > ~state ? 1 : 0);
				if ((uint)state < (uint)(state << (3390397358u < (uint)state / (uint)(state >> state) ? 1 : 0)))
				{
					step = 6;
					break;
				}
				state = -53276562 ^ -~state;
				step = 0;
				break;
			case 2:
				state = (int)((uint)state / ((uint)state / (uint)state)) - -349368409;
				nd.ayj(index, value);
				state /= -1725484619;
				state = -514 - (int)((uint)(405272207 | state) % 38u / (uint)state) - -889460929;
				step = 0;
				break;
			case 3:
				state = (-442137342 & state) - 621020159;
				step = 4;
				break;
			case 4:
				operand = nb.bnw();
				state = (int)((uint)(state % (short)(state + 238511626)) / ((uint)state / (uint)state));
				state = 892927774 + (state > (469985695 | (sbyte)state) ? 1 : 0) ^ 305447705;
				step = 0;
				break;
			case 5:
				state = (byte)state + -1097511800 + 1097511794;
				step = 6;
				break;
			default:
				// The cast to sbyte turns bytes above 127 negative: 200 becomes -56.
				nd.ayi(new EF3FEE37.C4A147AE((sbyte)operand));
				if (-953794268 * state == 0)
				{
					step = 4;
					break;
				}
				state = (state ^ 7602176) + -441743094;
				step = 0;
				break;
			}
		}
	}

	/// <summary>
	/// Complements two nd values and ands them into value, reads an index through nb.bns(), and
	/// stores value with nd.ayj(index, value). Remainder 3 in the hub returns from the method.
	/// </summary>
	private void tk()
	{
		short index = default(short);
		EF3FEE37.BD8E8EB9 value = default(EF3FEE37.BD8E8EB9);
		EF3FEE37.BD8E8EB9 top = nd.AB8F7D24();
		uint left = ~nd.AB8F7D24().awe();
		uint state = 0u;
		uint right = ~top.awe();
		int step = 0;
		while (true)
		{
			switch (step)
			{
			case 0:
				state = 2446027729u;
				step = 1;
				break;
			case 1:
				// 2446027729 is negative as an int, so the comparison gives 0 and state becomes 0
				// << 24 = 0.
				state = (uint)((int)state > 24251 ? 1 : 0) << 24;
				// With state 0 the left side is 1562942469 / 1881304452 = 0, and the right side is
				// (uint)-1390857415, so the test fails. The next line keeps state at 0, and
				// 570776761 / 161 = 3545197 is not below (ushort)0, so control goes to case 2.
				if ((1562942469u | state * 2140757692u) / 1881304452u >= (uint)(((int)state >> ~(int)state >> 16) + -1390857415))
				{
					step = 4;
					break;
				}
				state = (uint)(((3634751541u < state ? 1 : 0) >>> 8) / 567838050);
				if ((uint)((int)(570776761u / (state + 161u)) - ((state > (1099876624u & state) ? 1 : 0) | (int)state / 253102608)) < (ushort)(state * 111846430u))
				{
					step = 0;
					break;
				}
				step = 2;
				break;
			case 2:
				// state 0 gives remainder 0, so the first pass goes to the default case, which
				// builds value before case 3 reads the index.
				switch (state % 4u)
				{
				case 1:
					step = 3;
					break;
				case 2:
					step = 5;
					break;
				case 3:
					return;
				default:
					step = 6;
					break;
				}
				break;
			case 3:
				index = nb.bns();
				if (224u - state == 0u)
				{
					step = 1;
					break;
				}
				step = 4;
				break;
			case 4:
				do
				{
				}
				while ((int)(((2200629508u | state) + state) * ((uint)(193674251 >>> (int)state) % 2819334176u)) * -(int)state == 0);
				state = (uint)(((int)(2369096999u % state) >> ((int)(state & state) >> (-434178663 ^ (int)state) & ((int)state / (int)state | 2118302020))) - 381449200);
				step = 2;
				break;
			case 5:
				state = (ushort)(state - state) - 4116552927u;
				// value has to be built in the default case before this call; otherwise it still
				// holds its default null.
				nd.ayj(index, value);
				if ((4145334789u % (uint)((int)(state & state) >> 12168964 + (int)state) | 473264534u) == 0u)
				{
					step = 3;
					break;
				}
				state = (uint)~(880434026 / (int)(state / state)) % ~(state / 3396384326u >> 28) ^ 1820664126u;
				step = 2;
				break;
			default:
				value = new EF3FEE37.ac((int)(left & right));
				// With state 0, ~178414368 is -178414369, and dividing by -1 gives 178414369. Its
				// remainder modulo 4 is 1, so the next hub pass goes to case 3.
				state = (uint)((int)~(178414368u + state) / -1);
				step = 2;
				break;
			}
		}
	}
}
