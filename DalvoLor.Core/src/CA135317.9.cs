/*
 * Three methods of CA135317 take values from CF83591A.cvp, transform them and pass one result to
 * CF83591A.cvr: a value's B733B094 result, a ch built from F9352111 results, or an hl wrapping a
 * C1379F3E result.
 */
using System.Security.Cryptography;

public partial class CA135317{private void aqq(){ ushort guard = 7220;CA135317.EAB56084 value = default;if(guard !=0){value =CF83591A.cvp ();}CF83591A.cvr (value .B733B094 ());
}private void E2850304(){ uint mask,left,scratch,seed,right;do {
CA135317.EAB56084 top =CF83591A.cvp ();
left =CF83591A.cvp ().F9352111 ();
right =top .F9352111 ();
seed =3705318240u;
mask =(uint)((int)((byte)seed &seed )%(int)(seed %3541270185u <<((int)seed <<(int)seed )))-(seed %(seed &3175084823u )&(seed <<(int)seed |seed ));
}while((uint)(1010655023%(int)mask /510626137)>(4289189014u -(mask <<24)^mask ));
mask ^=3609584484u;
CA135317.EAB56084 sum;do {
// Adds the F9352111 results of the first two values read; uint addition wraps on overflow before
// the int cast.
sum =new CA135317 .ch ((int)(left +right ));
}while(1/(int)(mask -seed )*(int)seed %((int)(seed /(3333498895u +mask ))&((int)mask |2023472131/(int)seed ))==(int)((2835089810u &mask )-3365683627u));scratch =(uint)((short)seed >>>((int)mask ^-1766986572));
CA135317.EAB56084 pushed =sum ;
right =~CF83591A.cvp ().F9352111 ();
left =~pushed .F9352111 ();
scratch =mask +131u;
// ~a & ~b equals ~(a | b), so the ch keeps only the bits set in neither the third value nor the
// sum.
CF83591A.cvr (new CA135317 .ch ((int)(right &left )));
}private void E31DF0A8(){ short value ;int guard =-957438743;do {
value =zd .C1379F3E ();
}while((uint)guard <758909866u);
CF83591A.cvr (new CA135317 .hl ((ushort)value ));
}
}
