namespace BribeRio.SharedModels.Einkauf;
