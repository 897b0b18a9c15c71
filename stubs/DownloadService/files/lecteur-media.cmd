:: Installateur de remplacement (stubs/) du Lecteur Media : cree sa cle de registre.
@reg add "HKCU\SOFTWARE\ZenroRa\lecteur-media" /v Installed /d 1 /f
