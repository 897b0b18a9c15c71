:: Installateur de remplacement (stubs/) de la protection PelreLix : ne fait rien.
@exit /b 0
