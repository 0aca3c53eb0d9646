namespace eBaySvc {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ebay:apis:eBLBaseComponents")]
    public enum CountryCodeType {
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Afghanistan")]
        AF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Albanien")]
        AL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Algerien")]
        DZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Amerikanisch-Samoa")]
        AS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Andorra")]
        AD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Angola")]
        AO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Anguilla")]
        AI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Antarktis")]
        AQ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Antigua und Barbuda")]
        AG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Argentinien")]
        AR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Armenien")]
        AM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Aruba")]
        AW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Australien")]
        AU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Österreich")]
        AT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Aserbaidschan")]
        AZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bahamas")]
        BS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bahrain")]
        BH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bangladesch")]
        BD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Barbados")]
        BB,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Weißrussland")]
        BY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Belgien")]
        BE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Belize")]
        BZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Benin")]
        BJ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bermuda")]
        BM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bhutan")]
        BT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bolivien")]
        BO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bosnien und Herzegowina")]
        BA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Botswana")]
        BW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bouvetinsel")]
        BV,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Brasilien")]
        BR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Britisches Territorium im Indischen Ozean")]
        IO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Brunei")]
        BN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Bulgarien")]
        BG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Burkina Faso")]
        BF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Burundi")]
        BI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kambodscha")]
        KH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kamerun")]
        CM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kanada")]
        CA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kap Verde")]
        CV,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kaimaninseln")]
        KY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Zentralafrikanische Republik")]
        CF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tschad")]
        TD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Chile")]
        CL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"China")]
        CN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Weihnachtsinsel")]
        CX,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kokosinseln")]
        CC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kolumbien")]
        CO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Komoren")]
        KM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kongo")]
        CG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Demokratische Republik Kongo")]
        CD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Cookinseln")]
        CK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Costa Rica")]
        CR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Elfenbeinküste")]
        CI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kroatien")]
        HR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kuba")]
        CU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Zypern")]
        CY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tschechische Republik")]
        CZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Dänemark")]
        DK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Dschibuti")]
        DJ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Dominica")]
        DM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Dominikanische Republik")]
        DO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Osttimor")]
        TP,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Ecuador")]
        EC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Ägypten")]
        EG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"El Salvador")]
        SV,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Äquatorialguinea")]
        GQ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Eritrea")]
        ER,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Estland")]
        EE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Äthiopien")]
        ET,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Falklandinseln")]
        FK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Färöer")]
        FO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Fidschi")]
        FJ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Finnland")]
        FI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Frankreich")]
        FR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Französisch-Guayana")]
        GF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Französisch-Polynesien")]
        PF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Französische Süd- und Antarktisgebiete")]
        TF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Gabun")]
        GA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Gambia")]
        GM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Georgien")]
        GE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Deutschland")]
        DE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Ghana")]
        GH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Gibraltar")]
        GI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Griechenland")]
        GR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Grönland")]
        GL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Grenada")]
        GD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Guadeloupe")]
        GP,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Guam")]
        GU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Guatemala")]
        GT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Guinea")]
        GN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Guinea-Bissau")]
        GW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Guyana")]
        GY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Haiti")]
        HT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Heard und McDonaldinseln")]
        HM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Vatikanstadt")]
        VA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Honduras")]
        HN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Hongkong")]
        HK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Ungarn")]
        HU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Island")]
        IS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Indien")]
        IN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Indonesien")]
        ID,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Iran")]
        IR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Irak")]
        IQ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Irland")]
        IE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Israel")]
        IL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Italien")]
        IT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Jamaika")]
        JM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Japan")]
        JP,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Jordanien")]
        JO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kasachstan")]
        KZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kenia")]
        KE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kiribati")]
        KI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nordkorea")]
        KP,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Südkorea")]
        KR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kuwait")]
        KW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kirgisistan")]
        KG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Laos")]
        LA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Lettland")]
        LV,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Libanon")]
        LB,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Lesotho")]
        LS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Liberia")]
        LR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Libyen")]
        LY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Liechtenstein")]
        LI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Litauen")]
        LT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Luxemburg")]
        LU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Macau")]
        MO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nordmazedonien")]
        MK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Madagaskar")]
        MG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Malawi")]
        MW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Malaysia")]
        MY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Malediven")]
        MV,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mali")]
        ML,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Malta")]
        MT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Marshallinseln")]
        MH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Martinique")]
        MQ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mauretanien")]
        MR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mauritius")]
        MU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mayotte")]
        YT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mexiko")]
        MX,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mikronesien")]
        FM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Moldawien")]
        MD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Monaco")]
        MC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mongolei")]
        MN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Montserrat")]
        MS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Marokko")]
        MA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Mosambik")]
        MZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Myanmar")]
        MM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Namibia")]
        NA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nauru")]
        NR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nepal")]
        NP,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Niederlande")]
        NL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Niederländische Antillen")]
        AN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Neukaledonien")]
        NC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Neuseeland")]
        NZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nicaragua")]
        NI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Niger")]
        NE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nigeria")]
        NG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Niue")]
        NU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Norfolkinsel")]
        NF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Nördliche Marianen")]
        MP,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Norwegen")]
        NO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Oman")]
        OM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Pakistan")]
        PK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Palau")]
        PW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Palästina")]
        PS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Panama")]
        PA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Papua-Neuguinea")]
        PG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Paraguay")]
        PY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Peru")]
        PE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Philippinen")]
        PH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Pitcairninseln")]
        PN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Polen")]
        PL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Portugal")]
        PT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Puerto Rico")]
        PR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Katar")]
        QA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Réunion")]
        RE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Rumänien")]
        RO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Russland")]
        RU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Ruanda")]
        RW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"St. Helena")]
        SH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"St. Kitts und Nevis")]
        KN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"St. Lucia")]
        LC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"St. Pierre und Miquelon")]
        PM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"St. Vincent und die Grenadinen")]
        VC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Samoa")]
        WS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"San Marino")]
        SM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"São Tomé und Príncipe")]
        ST,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Saudi-Arabien")]
        SA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Senegal")]
        SN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Seychellen")]
        SC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Sierra Leone")]
        SL,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Singapur")]
        SG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Slowakei")]
        SK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Slowenien")]
        SI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Salomonen")]
        SB,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Somalia")]
        SO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Südafrika")]
        ZA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Südgeorgien und die Südlichen Sandwichinseln")]
        GS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Spanien")]
        ES,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Sri Lanka")]
        LK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Sudan")]
        SD,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Suriname")]
        SR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Spitzbergen und Jan Mayen")]
        SJ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Eswatini")]
        SZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Schweden")]
        SE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Schweiz")]
        CH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Syrien")]
        SY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Taiwan")]
        TW,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tadschikistan")]
        TJ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tansania")]
        TZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Thailand")]
        TH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Togo")]
        TG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tokelau")]
        TK,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tonga")]
        TO,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Trinidad und Tobago")]
        TT,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tunesien")]
        TN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Türkei")]
        TR,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Turkmenistan")]
        TM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Turks- und Caicosinseln")]
        TC,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Tuvalu")]
        TV,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Uganda")]
        UG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Ukraine")]
        UA,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Vereinigte Arabische Emirate")]
        AE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Vereinigtes Königreich")]
        GB,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Vereinigte Staaten")]
        US,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Kleinere Inselbesitzungen der Vereinigten Staaten")]
        UM,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Uruguay")]
        UY,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Usbekistan")]
        UZ,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Vanuatu")]
        VU,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Venezuela")]
        VE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Vietnam")]
        VN,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Britische Jungferninseln")]
        VG,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Amerikanische Jungferninseln")]
        VI,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Wallis und Futuna")]
        WF,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Westsahara")]
        EH,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Jemen")]
        YE,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Serbien")]
        RS,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Montenegro")]
        ME,
        
        /// <remarks/>
        [System.ComponentModel.DescriptionAttribute(@"Benutzerdefinierter Code")]
        CustomCode,
    }
}
