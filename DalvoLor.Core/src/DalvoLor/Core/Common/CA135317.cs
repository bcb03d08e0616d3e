namespace DalvoLor.Core.Common
{
    public partial class CA135317
    {
        private void ael()
        {
            zd.C5AB8086();
            byte value = zd.bns();
            CF83591A.cvr(new ju(value));
        }

        /// <summary>
        /// Replaces the top two ints with their NOR, count times, then stores the top in a local
        /// and adds the next two.
        /// </summary>
        private void F41DD337()
        {
            byte count = zd.boh();
            uint left;
            uint right;
            // A count of zero still runs once, then wraps to 255, giving 256 rounds.
            do
            {
                EAB56084 top = CF83591A.cvp();
                // ~a & ~b equals ~(a | b), so 5 and 3 give ~7.
                left = ~CF83591A.cvp().F9352111();
                right = ~top.F9352111();
                CF83591A.cvr(new ch((int)(left & right)));
                count--;
            }
            while (count != 0);

            short index = zd.bou();
            EAB56084 stored = CF83591A.cvp();
            CF83591A.C7A5B20E(index, stored);
            EAB56084 second = CF83591A.cvp();
            right = CF83591A.cvp().F9352111();
            left = second.F9352111();
            // Unsigned addition wraps modulo 2^32 before the cast back to int.
            CF83591A.cvr(new ch((int)(right + left)));
        }

        private void aem()
        {
            // The top of the stack is the right operand, so it is popped first.
            EAB56084 right = CF83591A.cvp();
            EAB56084 left = CF83591A.cvp();
            CF83591A.cvr(ch.ED9476BB(left, right));
        }

        private void CF3D0C30()
        {
            EAB56084 top = CF83591A.cvp();
            ulong left = ~CF83591A.cvp().C494BC2B();
            ulong right = ~top.C494BC2B();
            EAB56084 result = new gp((long)(left & right));
            short index = zd.A683572A();
            CF83591A.C7A5B20E(index, result);
        }

        private void aen()
        {
            EAB56084 top = CF83591A.cvp();
            // ~a | ~b equals ~(a & b), a NAND.
            uint left = ~CF83591A.cvp().F9352111();
            uint right = ~top.F9352111();
            CF83591A.cvr(new ch((int)(left | right)));
            short index = zd.A683572A();
            EAB56084 local = CF83591A.cvo(index);
            EAB56084 copy = local.bgu();
            left = ~CF83591A.cvp().F9352111();
            right = ~copy.F9352111();
            EAB56084 combined = new ch((int)(left | right));
            right = CF83591A.cvp().F9352111();
            left = combined.F9352111();
            CF83591A.cvr(new ch((int)(right + left)));
        }

        private void aeo()
        {
            short index = zd.A683572A();
            EAB56084 stored = CF83591A.cvp();
            CF83591A.C7A5B20E(index, stored);
            int bits = zd.bnu();
            CF83591A.cvr(new ch(bits));
            bits = zd.bnu();
            CF83591A.cvr(new jo(ags(bits)));
        }

        private void aep()
        {
            short index = zd.BB266195();
            EAB56084 local = CF83591A.cvo(index);
            EAB56084 copy = local.bgu();
            // Two NOR steps on longs: the top with the local's copy, then that result with the
            // next value.
            ulong left = ~CF83591A.cvp().C494BC2B();
            ulong right = ~copy.C494BC2B();
            EAB56084 partial = new gp((long)(left & right));
            right = ~CF83591A.cvp().C494BC2B();
            left = ~partial.C494BC2B();
            EAB56084 result = new gp((long)(right & left));
            index = zd.BB266195();
            CF83591A.C7A5B20E(index, result);
        }

        private void aeq()
        {
            int bits = zd.bov();
            EAB56084 value = new jo(ags(bits));
            EAB56084 other = CF83591A.cvp();
            EAB56084 result = new A1B9DF0D(value.bgv(), other);
            other = CF83591A.cvp();
            result.D19F6FAC(other);
            // The operand is read and dropped, so the stream moves past it.
            zd.bov();
        }

        private void aer()
        {
            EAB56084 top = CF83591A.cvp();
            long value = CF83591A.cvp().E13FD336();
            // A long shift uses only the low six bits of the count, so 65 shifts by 1.
            int shift = top.D3AC890C();
            CF83591A.cvr(new gp(value << shift));
        }

        private void aet()
        {
            short index = zd.CD2BE034();
            EAB56084 local = CF83591A.cvo(index);
            CF83591A.cvr(local.bgu());
            int bits = zd.boa();
            CF83591A.cvr(new jo(ags(bits)));
            bits = zd.boa();
            CF83591A.cvr(new jo(ags(bits)));
        }

        private void aeu()
        {
            EAB56084 top = CF83591A.cvp();
            uint left = ~CF83591A.cvp().F9352111();
            uint right = ~top.F9352111();
            CF83591A.cvr(new ch((int)(left | right)));
            short index = zd.C1379F3E();
            EAB56084 local = CF83591A.cvo(index);
            EAB56084 copy = local.bgu();
            right = ~CF83591A.cvp().F9352111();
            left = ~copy.F9352111();
            EAB56084 masked = new ch((int)(right & left));
            right = CF83591A.cvp().F9352111();
            left = masked.F9352111();
            EAB56084 result = new ch((int)(right + left));
            index = zd.C1379F3E();
            CF83591A.C7A5B20E(index, result);
        }
    }
}
