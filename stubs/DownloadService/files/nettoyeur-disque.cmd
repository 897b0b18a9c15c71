:: Installateur de remplacement (stubs/) du Nettoyeur de disque : cree sa cle de registre.
@reg add "HKCU\SOFTWARE\ZenroRa\nettoyeur-disque" /v Installed /d 1 /f
