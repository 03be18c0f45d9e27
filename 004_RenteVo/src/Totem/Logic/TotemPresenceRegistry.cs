namespace RenteVo.Totem.Logic;
